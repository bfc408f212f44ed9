using System;
using System.Reflection;

using log4net;

namespace HackAlarm.Services
{
    public class KeyboardInput
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        // kept in a field so that the delegate is not collected while the hook is installed
        private WindowsHookHelper.HookDelegate keyboardDelegate;
        private IntPtr keyboardHandle;

        public event EventHandler<EventArgs> KeyBoardKeyPressed;

        public void Run()
        {
            keyboardDelegate = KeyboardHookDelegate;
            keyboardHandle = WindowsHookHelper.SetWindowsHookEx(WH_KEYBOARD_LL, keyboardDelegate, IntPtr.Zero, 0);
            log.DebugFormat("Keyboard hook installed: {0}", keyboardHandle);
        }

        private IntPtr KeyboardHookDelegate(Int32 Code, IntPtr wParam, IntPtr lParam)
        {
            if (Code >= 0 && (wParam.ToInt32() == WM_KEYDOWN || wParam.ToInt32() == WM_SYSKEYDOWN))
            {
                EventHandler<EventArgs> handler = KeyBoardKeyPressed;
                if (handler != null)
                    handler(this, new EventArgs());
            }
            return WindowsHookHelper.CallNextHookEx(keyboardHandle, Code, wParam, lParam);
        }
    }
}
