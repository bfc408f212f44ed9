using HackAlarm.SharedProject;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;

namespace HackAlarm.Services
{
    class GeoIpService
    {
        private ManualResetEvent _doneEvent = new ManualResetEvent(false);

        private readonly static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        int _numberOfThreadsNotYetCompleted = 0;
        IDictionary<string, GeoIpInfo> mapIPs2GeoIpInfos;

        public IDictionary<string, GeoIpInfo> GetGeoIpInfoBulk(IList<string> listIPs)
        {
            mapIPs2GeoIpInfos = new Dictionary<string, GeoIpInfo>();
            if (listIPs != null && listIPs.Count > 0)
            {
                CreateMultipleTasksAsyncAndWaitForAllToComplete(listIPs);
            }

            return mapIPs2GeoIpInfos;

        }
        void CreateMultipleTasksAsyncAndWaitForAllToComplete(IList<string> listIPs)
        {
            int listLen = listIPs.Count;

            int minWorker, minIOC;
            // Get the current settings.
            ThreadPool.GetMinThreads(out minWorker, out minIOC);

            int minThreadsNew = 25;
            ThreadPool.SetMinThreads(minThreadsNew, minIOC);

            _doneEvent = new ManualResetEvent(false);

            Interlocked.Exchange(ref _numberOfThreadsNotYetCompleted, listLen);

            for (int i = 0; i < listLen; i++)
            {
                State state = new State(listIPs[i], null);

                log.DebugFormat("Queue up to get geoipinfo for: {0}", listIPs[i]);
                ThreadPool.QueueUserWorkItem(new WaitCallback(GetGeoIpInfoAsync), state);
            }

            _doneEvent.WaitOne();

            // Restore minWorker and minIOC.
            ThreadPool.SetMinThreads(minWorker, minIOC);

        }

        void GetGeoIpInfoAsync(object state)
        {
            try
            {
                State data = (State)state;
                log.DebugFormat("Getting geoip for: {0}", data.Ip);
                GetGeoIpInfo(data.Ip);
            }
            finally
            {
                if (Interlocked.Decrement(ref _numberOfThreadsNotYetCompleted) == 0)
                    _doneEvent.Set(); 
            }
        }

        void GetGeoIpInfo(string strIP)
        {
            string strRequestUrl = Properties.Resources.GeoIpUrl + strIP;

            log.DebugFormat("Making web request: {0}", strRequestUrl);
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    try
                    {
                        string strResponse = webClient.DownloadString(strRequestUrl);
                        log.DebugFormat("Got geoip data: {0}", strResponse.Trim());
                        ProcessFreegeoipNetGeoIpResponse(strResponse);

                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Exception in GetGeoIpInfo. strRequestUrl: {0} Exception: {1}", strRequestUrl, ex.ToString());
                    }
                }
            }
            catch(Exception ex)
            {
                log.WarnFormat("Warning Exception trying to get geoip. strRequestUrl: {0} Exception:{1}", strRequestUrl, ex.ToString());
            }
        }



        void ProcessFreegeoipNetGeoIpResponse(string strResponse)
        {
            GeoIpInfo retInfo = new GeoIpInfo("");
            try
            {
                JObject jsonObject = JObject.Parse(strResponse);

                retInfo.Ip = jsonObject["ip"].ToString();
                retInfo.Country = jsonObject["country_name"].ToString();
                retInfo.CountryCode = jsonObject["country_code"].ToString();
                retInfo.CountryCode3 = "";
                retInfo.Isp = "";
                retInfo.Longitude = jsonObject["longitude"].ToString();
                retInfo.Latitude = jsonObject["latitude"].ToString();

                retInfo.City = (string)jsonObject["city"];
                retInfo.Region = (string)jsonObject["region_name"];


            }
            catch (Exception ex)
            {
                log.WarnFormat("Warning ProcessFreegeoipNetGeoIpResponse: strResponse: {0} Exception: {1}", strResponse, ex.ToString());
            }

            lock (thisLock)
            {
                if (!mapIPs2GeoIpInfos.ContainsKey(retInfo.Ip))
                {
                    mapIPs2GeoIpInfos.Add(retInfo.Ip, retInfo);
                }
            }
        }
        void ProcessTelizeGeoIpResponse(string strResponse)
        {
            GeoIpInfo retInfo = new GeoIpInfo("");
            try
            {
                JObject jsonObject = JObject.Parse(strResponse);

                retInfo.Ip = jsonObject["ip"].ToString();
                retInfo.Country = jsonObject["country"].ToString();
                retInfo.CountryCode = jsonObject["country_code"].ToString();
                retInfo.CountryCode3 = jsonObject["country_code3"].ToString();
                retInfo.Isp = (string)jsonObject["isp"];
                retInfo.Longitude = jsonObject["longitude"].ToString();
                retInfo.Latitude = jsonObject["latitude"].ToString();

                retInfo.City = (string)jsonObject["city"];
                retInfo.Region = (string)jsonObject["region"];


            }
            catch (Exception ex)
            {
                log.WarnFormat("Warning ProcessTelizeGeoIpResponse: strResponse: {0} Exception: {1}", strResponse, ex.ToString());
            }

            lock (thisLock)
            {
                if (!mapIPs2GeoIpInfos.ContainsKey(retInfo.Ip))
                {
                    mapIPs2GeoIpInfos.Add(retInfo.Ip, retInfo);
                }
            }
        }

        static readonly object thisLock = new object();
    }
    public class State
    {
        string ip;
        public string Ip
        {
            get { return ip; }
            set { ip = value; }
        }
        string stateName;
        public string StateName
        {
            get { return stateName; }
            set { stateName = value; }
        }

        public State(string ip, string stateName = "")
        {
            Ip = ip;
            StateName = stateName;
        }
    }
}
