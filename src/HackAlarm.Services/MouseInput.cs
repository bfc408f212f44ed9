using System;
using System.Reflection;

using log4net;

namespace HackAlarm.Services
{
    public class MouseInput
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int WH_MOUSE_LL = 14;
        private const int WM_MOUSEMOVE = 0x0200;

        // kept in a field so that the delegate is not collected while the hook is installed
        private WindowsHookHelper.HookDelegate mouseDelegate;
        private IntPtr mouseHandle;

        public event EventHandler<EventArgs> MouseMoved;

        public void Run()
        {
            mouseDelegate = MouseHookDelegate;
            mouseHandle = WindowsHookHelper.SetWindowsHookEx(WH_MOUSE_LL, mouseDelegate, IntPtr.Zero, 0);
            log.DebugFormat("Mouse hook installed: {0}", mouseHandle);
        }

        private IntPtr MouseHookDelegate(Int32 Code, IntPtr wParam, IntPtr lParam)
        {
            if (Code >= 0 && wParam.ToInt32() == WM_MOUSEMOVE)
            {
                EventHandler<EventArgs> handler = MouseMoved;
                if (handler != null)
                    handler(this, new EventArgs());
            }
            return WindowsHookHelper.CallNextHookEx(mouseHandle, Code, wParam, lParam);
        }
    }
}
