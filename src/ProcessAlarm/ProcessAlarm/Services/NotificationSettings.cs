/*
 * Process-wide singleton holding two lists, EmailAddresses and SmsNumbers, created lazily on first
 * Instance access with double-checked locking. Both lists stay null until assigned.
 */
using System;
using System.Collections.Generic;

using log4net;

namespace HackAlarm.Services
{
    public class NotificationSettings
    {
        /// <summary>
        /// Initializes a new instance of the NotificationSettings class
        /// </summary>
        private NotificationSettings()
        {
        }


        private static volatile NotificationSettings instance = null;
        private static object syncRoot = new Object();
        public static NotificationSettings Instance
        {
            get 
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new NotificationSettings();
                    }
                }

                return instance;
            }
        }

        public IList<string> EmailAddresses { get; set; }
        public IList<string> SmsNumbers { get; set; }

    }
}
