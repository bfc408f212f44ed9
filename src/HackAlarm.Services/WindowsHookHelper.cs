/*
 * Declares the user32 functions that install, chain and remove Windows hooks, plus the hook
 * callback signature.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace HackAlarm.Services
{
    public class WindowsHookHelper
    {

        /// <summary>
        /// A delegate passed to SetWindowsHookEx must stay referenced while the hook is installed,
        /// or the garbage collector may reclaim it while native code still calls it.
        /// </summary>
        public delegate IntPtr HookDelegate(Int32 Code, IntPtr wParam, IntPtr lParam);

        //DLLImports from: https://social.msdn.microsoft.com/Forums/vstudio/en-US/bd37f643-eb8a-4312-891e-54190c47c4df/windows-global-low-level-keyboard-hook-in-c?forum=csharpgeneral

        [DllImport("User32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hHook, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("User32.dll")]
        public static extern IntPtr UnhookWindowsHookEx(IntPtr hHook);
        [DllImport("User32.dll")]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookDelegate lpfn, IntPtr hmod, int dwThreadId);
    }
}
