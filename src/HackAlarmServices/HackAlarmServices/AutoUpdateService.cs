using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace HackAlarm.Services
{
    public class AutoUpdateService
    {
        private readonly static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string urlLatestVersion = "";   // where to look for update files

        private string urlSetupLocation = "";             // where setup exe and msi are

        private string installedVersionNumber = "0.0.0";
         private string latestVersionNumber = "0.0.0";

        private string latestVersionTimestamp = DateTime.Now.ToString();
        public string LatestVersionTimestamp
        {
            get { return latestVersionTimestamp; }
            set { latestVersionTimestamp = value; }
        }
        private bool isVersionUpToDate = false;
        private bool isNewVersionAvailable = false;
        private bool isNewVersionDownloaded = false;

        private string releaseNotes = "";


        // used when file is downloaded for new version
        private const string LOCAL_SETUP_FILENAME = "HackAlarm.Setup.msi";
       

        private ulong downloadSizeBytes = 0;


        public enum AutoUpdateOptions
        {
           PromptOnly = 0,
           SilentDownloadPromptForInstall,
            SilentDownloadAndAutoInstall
        }

        private AutoUpdateOptions updateOptionSelected;
        public AutoUpdateOptions UpdateOptionSelected
        {
            get { return updateOptionSelected; }
            set { updateOptionSelected = value; }
        }

        public string PathLocalSetupFile
        {
            get
            {
                return Path.GetTempPath() + Path.DirectorySeparatorChar + LOCAL_SETUP_FILENAME;
            }
        }
        public string UrlLatestVersion
        {
            get { return urlLatestVersion; }
            set { urlLatestVersion = value; }
        }
        public string UrlSetupLocation
        {
            get { return urlSetupLocation; }
            set { urlSetupLocation = value; }
        }
        public string InstalledVersionNumber
        {
            get { return installedVersionNumber; }
            set { installedVersionNumber = value; }
        }
        public string LatestVersionNumber
        {
            get { return latestVersionNumber; }
            set { latestVersionNumber = value; }
        }

        public bool IsVersionUpToDate
        {
            get { return isVersionUpToDate; }
            set { isVersionUpToDate = value; }
        }
        public bool IsNewVersionAvailable
        {
            get { return isNewVersionAvailable; }
            set { isNewVersionAvailable = value; }
        }

        public bool IsNewVersionDownloaded
        {
            get { return isNewVersionDownloaded; }
            set { isNewVersionDownloaded = value; }
        }


        public string ReleaseNotes
        {
            get { return releaseNotes; }
            set { releaseNotes = value; }
        }
        public string DownloadSizeBytes
        {
            get { return downloadSizeBytes.ToString(); }
            set
            {
                UInt64.TryParse(value, out downloadSizeBytes);
            }
        }


        public void CheckForUpdate()
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add(System.Net.HttpRequestHeader.Accept, "application/json");
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(CheckForUpdate_DownloadStringCompleted);
            webClient.DownloadStringAsync(new Uri(UrlLatestVersion));
        }
        void CheckForUpdate_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null) // successfully got latest version file
            {
                try
                {
                    ProcessVersionFile(e.Result);

                }
                catch (Exception ex)
                {
                    log.Warn(string.Format("Exception in CheckForUpdate_DownloadStringCompleted: {0}", ex.ToString()));
                    // log exception and continue to try to execute the program
                }
            }
            else
            {
                
                log.Warn(string.Format("Error in CheckForUpdate_DownloadStringCompleted. {0}", e.Error.ToString()));
            }
        }

        private void ProcessVersionFile(string data)
        {
            try
            {

                JObject jsonObject = JObject.Parse(data);

                LatestVersionNumber = jsonObject["LatestVersionNumber"].ToString();
                LatestVersionTimestamp = jsonObject["LatestVersionTimestamp"].ToString();
                ReleaseNotes = jsonObject["ReleaseNotes"].ToString();
                UrlSetupLocation = jsonObject["UrlSetupLocation"].ToString();
                DownloadSizeBytes = jsonObject["DownloadSizeBytes"].ToString();

                CompareVersions();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error ProcessVersionFile: {0}", ex.ToString()));
                
            }
        }

        private int CompareVersions()
        {
           
            Version currentVersion = new Version(InstalledVersionNumber);
            Version latestVersion = new Version(LatestVersionNumber);

           

           
            int compareResult = currentVersion.CompareTo(latestVersion);

            if (compareResult > 0)
            {
                log.Info(string.Format("Installed Version is greater. CurrentVersion: {0} LatestVersion: {1}", currentVersion.ToString(), latestVersion.ToString()));
                IsNewVersionAvailable = false;
                IsVersionUpToDate = true;
            }
            else if (compareResult < 0)
            {
                log.Info(string.Format("Latest Available Version is greater. CurrentVersion: {0} LatestVersion: {1}", currentVersion.ToString(), latestVersion.ToString()));
                IsNewVersionAvailable = true;
                IsVersionUpToDate = false;
                OnNewVersionAvailableForDownload(new EventArgs());

            }
            else
            {
                log.Info(string.Format("Versions are equal. CurrentVersion: {0} LatestVersion: {1}", currentVersion.ToString(), latestVersion.ToString()));
                IsNewVersionAvailable = false;
                IsVersionUpToDate = true;
            }




            OnCheckForUpdateCompleted(new EventArgs());
            return compareResult;
        }

        public event EventHandler CheckForUpdateCompleted;

        protected virtual void OnCheckForUpdateCompleted(EventArgs e)
        {
            EventHandler handler = CheckForUpdateCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public event EventHandler NewVersionAvailableForDownload;

        protected virtual void OnNewVersionAvailableForDownload(EventArgs e)
        {
            EventHandler handler = NewVersionAvailableForDownload;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public void DownloadLatestSetup()
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadLatestSetup_DownloadCompleted);

            webClient.DownloadFileAsync(new Uri(UrlSetupLocation), PathLocalSetupFile);
        }

        // for async method:
        void DownloadLatestSetup_DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                // successfully downloaded latest version exe
                IsNewVersionDownloaded = true;

                OnNewVersionDownloaded(new EventArgs());
            }
            else
            {
                log.Warn(string.Format("Error downloading latest version. {0}", e.Error.ToString()));
            }

        }
        public event EventHandler NewVersionDownloaded;

        protected virtual void OnNewVersionDownloaded(EventArgs e)
        {
            EventHandler handler = NewVersionDownloaded;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
