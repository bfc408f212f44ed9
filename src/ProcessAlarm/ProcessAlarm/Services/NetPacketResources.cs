/*
 * Collects the remote IPs the monitor sees and turns them into NetAddressItem records kept in a
 * JSON report file. AddTargetIP fills the IP list and map. ProcessNetAddresses rebuilds
 * NetAddresses from the unique IPs, optionally with bulk geo data. SaveNetAddressItemsToDisk
 * writes that collection, and the static GetNetAddressItemsFromDisk reads it back. Saving before
 * ProcessNetAddresses has run writes the JSON literal null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

using log4net;

namespace HackAlarm.Services
{
    public class NetPacketResources
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IList<string> listPackets = new List<string>();
        public IList<string> ListPackets
        {
            get { return listPackets; }
            set { listPackets = value; }
        }

        private IList<string> listTargetIPs = new List<string>();
        public IList<string> ListTargetIPs
        {
            get { return listTargetIPs; }
            set { listTargetIPs = value; }
        }

        private Dictionary<string, DateTime> uniqueTargetIPs = new Dictionary<string, DateTime>();
        public Dictionary<string, DateTime> UniqueTargetIPs
        {
            get { return uniqueTargetIPs; }
            set { uniqueTargetIPs = value; }
        }

        /// <summary>
        /// ListTargetIPs records every call in order, duplicates included. UniqueTargetIPs keeps
        /// one entry per IP, and its time is refreshed on each repeat.
        /// </summary>
        internal void AddTargetIP(string targetIP)
        {
            this.ListTargetIPs.Add(targetIP);
            if (!this.UniqueTargetIPs.ContainsKey(targetIP))
            {
                this.UniqueTargetIPs.Add(targetIP, DateTime.Now);
            }
            else
            {
                this.UniqueTargetIPs[targetIP] = DateTime.Now;
            }
        }


        private ICollection<NetAddressItem> netAddresses;
        public ICollection<NetAddressItem> NetAddresses
        {
            get { return netAddresses; }
            set { netAddresses = value; }
        }


        /// <summary>
        /// Both saving and loading use MonitoringReport.json in a HackAlarm folder under the user's
        /// local application data folder.
        /// </summary>
        private static string GetNetResultsFilePath()
        {
              string filePath = Path.Combine(
                  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HackAlarm"),
                  "MonitoringReport.json"
                  );
            return filePath;
        }

        /// <summary>
        /// Returns true or throws: any failure is logged and rethrown wrapped, so false never
        /// reaches the caller. The folder is created first so a first save succeeds, and an
        /// existing file is overwritten.
        /// </summary>
        public bool SaveNetAddressItemsToDisk()
        {
            bool result = true;

            try
            {
                string fPath = GetNetResultsFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(fPath));

                string contents = Newtonsoft.Json.JsonConvert.SerializeObject(NetAddresses, Newtonsoft.Json.Formatting.None);
                File.WriteAllText(fPath, contents);
            }
            catch (Exception e)
            {
                result = false;
                log.ErrorFormat("Error saving NetAddressItems to disk: {0}", e.ToString());
                throw new Exception("Error saving to disk.", e);
            }

            return result;
        }


        /// <summary>
        /// A missing or unreadable file is logged as a warning and gives an empty list. A file
        /// holding JSON null also becomes an empty list, so the result is never null.
        /// </summary>
        public static ICollection<NetAddressItem> GetNetAddressItemsFromDisk()
        {
            List<NetAddressItem> result = new List<NetAddressItem>();
            try
            {
                using (StreamReader sr = new StreamReader(GetNetResultsFilePath()))
                {
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NetAddressItem>>(sr.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                log.WarnFormat("Error reading NetAddressItems from disk: {0}", e.ToString());
                //Ignore error - file may not exist. Just return an empty list.
            }

            if (result == null)
                result = new List<NetAddressItem>();

            return result;
        }


        /// <summary>
        /// Replaces NetAddresses with one new item per unique IP, copying its last request time.
        /// Geo data for all IPs comes from one bulk call before the loop, and IPs missing from it
        /// keep GeoIpInfo null. Each item runs its own blocking reverse lookup in its constructor.
        /// </summary>
        public void ProcessNetAddresses(bool bPopulateGeoIpInfo = true)
        {
            NetAddresses = new List<NetAddressItem>();

            //Lookup all IPs at once to make it faster
            IList<string> listIPs = new List<string>(this.UniqueTargetIPs.Keys);
            IDictionary<string, HackAlarm.SharedProject.GeoIpInfo> hGeoIpInfo = new Dictionary<string, HackAlarm.SharedProject.GeoIpInfo>();
            if (bPopulateGeoIpInfo)
            {
                GeoIpService geoIpService = new GeoIpService();
                hGeoIpInfo = geoIpService.GetGeoIpInfoBulk(listIPs);
            }

            foreach (string ip in this.UniqueTargetIPs.Keys)
            {
                NetAddressItem item = new NetAddressItem(ip);
                item.LastRequestTime = UniqueTargetIPs[ip];

                if (bPopulateGeoIpInfo && hGeoIpInfo.ContainsKey(ip))
                {
                    item.GeoIpInfo = hGeoIpInfo[ip];
                }

                this.NetAddresses.Add(item);
            }
        }





    }
}
