using System;
using System.Runtime.InteropServices;

namespace HackAlarm.Services
{
    public class IdleTimeFinder
    {

        // this method returns the elapsed seconds since the last input
        public static uint GetIdleTimeInSeconds()
        {
            uint idleTime = GetIdleTimeInMilliseconds();
            if (idleTime <= 0)
            {
                return 0;
            }

            return idleTime / 1000;
        }

        // this method returns the elapsed milliseconds
        public static uint GetIdleTimeInMilliseconds()
        {
            // subtract last input time from current tick count to get exactly how many ticks elapsed
            // and return that value
            uint lastInputTime = GetLastInputTime();
            return ((uint)Environment.TickCount - lastInputTime);
        }



        // this method returns info about last input - basically when it occured
        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        // this is a structure defined in Winuser.h (this is a windows include file)
        // it's used a parameter to DLL also defined in WinUser.h
        //typedef struct tagLASTINPUTINFO {
        //    UINT cbSize;
        //    DWORD dwTime;
        //} LASTINPUTINFO, * PLASTINPUTINFO;
        internal struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        // this method returns the time when last input has occured 
        // input is either last key pressed or last mouse activity
        public static uint GetLastInputTime()
        {
            LASTINPUTINFO lpi = new LASTINPUTINFO();
            lpi.cbSize = (uint)Marshal.SizeOf(lpi);
            lpi.dwTime = 0;
            if (!GetLastInputInfo(ref lpi))
            {
                throw new Exception(GetLastError().ToString());
            }

            // lpi.dwTime is the tick count at the last input event
            return lpi.dwTime;
        }
        [DllImport("Kernel32.dll")]
        private static extern uint GetLastError();
    }
}
