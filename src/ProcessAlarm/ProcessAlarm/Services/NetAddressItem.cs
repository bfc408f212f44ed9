/*
 * Record for one remote address seen by the monitor: its IP, host name, optional geo data and the
 * last time it was targeted. The constructor resolves the host name right away through
 * NetUtils.GetReverseDNS, so creating an item blocks on a DNS query, and the name falls back to
 * the IP when nothing is found. Country and City read through GeoIpInfo and return an empty string
 * while it is unset.
 */
using System;

using System.Net;
using HackAlarm.SharedProject;

namespace HackAlarm.Services
{
    public class NetAddressItem
    {

        private string ipString;
        public string IpString
        {
            get { return ipString; }
            set { ipString = value; }
        }

        private string hostString;
        public string HostString
        {
            get { return hostString; }
            set { hostString = value; }
        }

        private IPHostEntry hostEntry;
        public IPHostEntry HostEntry
        {
            get { return hostEntry; }
            set { hostEntry = value; }
        }

        private GeoIpInfo geoIpInfo;
        public GeoIpInfo GeoIpInfo
        {
            get { return geoIpInfo; }
            set { geoIpInfo = value; }
        }
        public string Country
        {
            get 
            {
                if (this.GeoIpInfo == null)
                    return "";
                else
                    return this.GeoIpInfo.Country; 
            }
        }
        public string City
        {
            get
            {
                if (this.GeoIpInfo == null)
                    return "";
                else
                    return this.GeoIpInfo.City;
            }
        }

        private DateTime lastRequestTime = DateTime.Now;
        public DateTime LastRequestTime
        {
            get { return lastRequestTime; }
            set { lastRequestTime = value; }
        }

        /// <summary>
        /// Every new item starts with the text "WhiteList" here.
        /// </summary>
        private string whitelist = "WhiteList";
        public string Whitelist
        {
            get { return whitelist; }
            set { whitelist = value; }
        }

        public NetAddressItem(string ip)
        {
            this.IpString = ip;
            this.HostString = this.GetHostStringByIp(this.IpString);
        }

        private string GetHostStringByIp(string sIP)
        {
            return NetUtils.GetReverseDNS(sIP, 10000);
        }

    }
}
