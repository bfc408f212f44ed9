/*
 * Keeps the destination IPs that should not raise alerts as one shared dictionary keyed by IP,
 * stored as JSON at HackAlarm\whitelist.json under the user's local application data folder.
 * LoadFromDisk replaces the dictionary with the file's contents and SaveToDisk writes the current
 * one back. Until LoadFromDisk runs or a caller assigns Whitelist, it is null.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HackAlarm.Services
{
    public sealed class WhitelistIPsService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string hackAlarmDir = "HackAlarm";
        private const string whitelistFile = "whitelist.json";

        // Problem : Create a Singleton that is thread-safe
        // Ref: (https://csharpindepth.com/Articles/Singleton)
        private static volatile WhitelistIPsService instance = null; private static object syncRoot = new Object();

        /// <summary>
        /// Keys are IP strings, and lookups elsewhere test only whether a key is present.
        /// </summary>
        private Dictionary<string, bool> whitelist = null;

        private WhitelistIPsService() { }

        public static WhitelistIPsService Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new WhitelistIPsService();
                    }
                }

                return instance;
            }
        }

        public Dictionary<string, bool> Whitelist
        {
            get
            {
                return whitelist;
            }
            set
            {
                whitelist = value;
            }
        }

        private string GetWhiteListFilePath()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string hackAlarmApp = System.IO.Path.Combine(appDataPath, hackAlarmDir);
            return System.IO.Path.Combine(hackAlarmApp, whitelistFile);
        }

        public bool SaveToDisk()
        {
            bool bRet = true;
            try
            {
                string whitelistPath = GetWhiteListFilePath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(whitelistPath));
                // A null Whitelist is written as the JSON text null, which LoadFromDisk later
                // turns back into an empty dictionary.
                string strWhitelist = JsonConvert.SerializeObject(this.Whitelist, Newtonsoft.Json.Formatting.None);
                log.DebugFormat("Whitelist saving to disk: {0}", this.Whitelist);
                System.IO.File.WriteAllText(whitelistPath, strWhitelist);
            }
            catch (Exception e)
            {
                bRet = false;
                log.Error(String.Format("Error saving whitelist of IPs to disk. {0}", e.ToString()));
                // Any failure in creating the directory, serializing or writing is logged and
                // rethrown wrapped, so callers get an exception rather than a false return.
                throw new Exception("Error saving to disk.", e);
            }
            return bRet;
        }

        public bool LoadFromDisk()
        {
            bool bRet = true;
            // Set to an empty dictionary first, so a missing or unreadable file still leaves a
            // usable, empty whitelist.
            this.Whitelist = new Dictionary<string, bool>();

            try
            {
                using (System.IO.StreamReader file = new System.IO.StreamReader(GetWhiteListFilePath()))
                {
                    //read the Contents of the file into a stream
                    var fileContent = file.ReadToEnd();
                    log.InfoFormat("Whitelist loaded from disk: {0}", fileContent);
                    this.Whitelist = JsonConvert.DeserializeObject<Dictionary<string, bool>>(fileContent);
                }
            }
            catch (Exception e)
            {
                bRet = false;
                log.Warn(String.Format("Warning can't read whitelist of IPs from disk. {0}", e.ToString()));
            }

            // Covers a file containing null, which deserializes to null without throwing.
            if (this.Whitelist == null)
                this.Whitelist = new Dictionary<string, bool>();

            return bRet;
        }

    }

}
