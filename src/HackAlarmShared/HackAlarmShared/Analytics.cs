using System;

namespace HackAlarm.SharedProject
{
    class Analytics
    {
        public string UserKey { get; internal set; }
        public string Action { get; internal set; }

        public string ApplicationVersionEnvironment { get; set; }

        public string UserInfo { get; internal set; }
    }
}
