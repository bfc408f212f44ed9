using System;
using System.IO;
using System.Threading;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class AutoUpdateServiceTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "HackAlarm.Services.Tests.Update");

        private AutoUpdateService ServiceForLatestVersion(string latestVersion)
        {
            Directory.CreateDirectory(dir);
            string setupFile = Path.Combine(dir, "setup.msi");
            File.WriteAllText(setupFile, "setup " + latestVersion);
            string versionFile = Path.Combine(dir, "version.json");
            File.WriteAllText(versionFile, string.Format(
                "{{\"LatestVersionNumber\": \"{0}\", \"LatestVersionTimestamp\": \"2026-12-01\", \"ReleaseNotes\": \"Fixes\", \"UrlSetupLocation\": \"{1}\", \"DownloadSizeBytes\": \"12\"}}",
                latestVersion, new Uri(setupFile).AbsoluteUri));

            AutoUpdateService service = new AutoUpdateService();
            service.UrlLatestVersion = new Uri(versionFile).AbsoluteUri;
            service.InstalledVersionNumber = "1.2.0";
            return service;
        }

        [Fact]
        public void NewerVersionIsAnnouncedAndDownloaded()
        {
            AutoUpdateService service = ServiceForLatestVersion("1.3.0");
            ManualResetEvent completed = new ManualResetEvent(false);
            ManualResetEvent available = new ManualResetEvent(false);
            ManualResetEvent downloaded = new ManualResetEvent(false);
            service.CheckForUpdateCompleted += (s, e) => completed.Set();
            service.NewVersionAvailableForDownload += (s, e) => available.Set();
            service.NewVersionDownloaded += (s, e) => downloaded.Set();

            service.CheckForUpdate();

            Assert.True(completed.WaitOne(10000));
            Assert.True(available.WaitOne(10000));
            Assert.True(service.IsNewVersionAvailable);
            Assert.False(service.IsVersionUpToDate);

            File.Delete(service.PathLocalSetupFile);
            service.DownloadLatestSetup();

            Assert.True(downloaded.WaitOne(10000));
            Assert.True(service.IsNewVersionDownloaded);
            Assert.Equal("setup 1.3.0", File.ReadAllText(service.PathLocalSetupFile));
        }

        [Fact]
        public void SameVersionIsUpToDate()
        {
            AutoUpdateService service = ServiceForLatestVersion("1.2.0");
            ManualResetEvent completed = new ManualResetEvent(false);
            bool available = false;
            service.CheckForUpdateCompleted += (s, e) => completed.Set();
            service.NewVersionAvailableForDownload += (s, e) => available = true;

            service.CheckForUpdate();

            Assert.True(completed.WaitOne(10000));
            Assert.True(service.IsVersionUpToDate);
            Assert.False(service.IsNewVersionAvailable);
            Assert.False(available);
        }
    }
}
