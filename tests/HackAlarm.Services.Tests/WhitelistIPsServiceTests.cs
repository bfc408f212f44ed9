using System;
using System.Collections.Generic;
using System.IO;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class WhitelistIPsServiceTests
    {
        public WhitelistIPsServiceTests()
        {
            TestEnvironment.UseTempAppData();
        }

        [Fact]
        public void SavedWhitelistLoadsBack()
        {
            WhitelistIPsService service = WhitelistIPsService.Instance;
            service.Whitelist = new Dictionary<string, bool> { { "81.2.69.160", true }, { "10.1.2.3", false } };

            Assert.True(service.SaveToDisk());
            service.Whitelist = null;
            Assert.True(service.LoadFromDisk());

            Assert.Equal(2, service.Whitelist.Count);
            Assert.True(service.Whitelist["81.2.69.160"]);
            Assert.False(service.Whitelist["10.1.2.3"]);
        }

        [Fact]
        public void MissingWhitelistFileLoadsEmpty()
        {
            WhitelistIPsService service = WhitelistIPsService.Instance;
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HackAlarm", "whitelist.json"));

            Assert.False(service.LoadFromDisk());
            Assert.Empty(service.Whitelist);
        }
    }
}
