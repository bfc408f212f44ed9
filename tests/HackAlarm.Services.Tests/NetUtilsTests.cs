using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class NetUtilsTests
    {
        [Fact]
        public void LocalIPAndOutboundNICAreLoopbackHere()
        {
            Assert.Equal(IPAddress.Loopback, NetUtils.GetPrimaryLocalIP());
            Assert.Equal("lo", NetUtils.GetPreferredOutboundNIC().Id);
        }

        [Fact]
        public void HostNamesOfIPs()
        {
            Assert.Equal("localhost", NetUtils.GetHostsFromIPs(new[] { "127.0.0.1" }).Single().HostName);
            Assert.Equal(new[] { "localhost" }, NetUtils.GetHostStringsFromIPs(new[] { "127.0.0.1" }));
        }

        [Fact]
        public void ReverseDNSGivesTheNameOrTheAddress()
        {
            Assert.Equal("localhost", NetUtils.GetReverseDNS("127.0.0.1"));
            Assert.Equal("127.0.0.2", NetUtils.GetReverseDNS("127.0.0.2"));
            Assert.Equal("", NetUtils.GetReverseDNS(null));
        }

        [Fact]
        public void OpenUrlHandsItToTheDefaultBrowser()
        {
            // xdg-open starts $BROWSER where no desktop names another browser
            string opened = Path.Combine(Path.GetTempPath(), "HackAlarm.Services.Tests.opened");
            string browser = Path.Combine(Path.GetTempPath(), "HackAlarm.Services.Tests.browser");
            File.Delete(opened);
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            TestEnvironment.Run("chmod", "+x " + browser);
            Environment.SetEnvironmentVariable("BROWSER", browser);

            NetUtils.OpenUrlInDefaultBrowser("http://localhost:5080/json/127.0.0.1");

            for (int i = 0; i < 100 && !File.Exists(opened); i++)
                Thread.Sleep(100);
            Assert.Equal("http://localhost:5080/json/127.0.0.1", File.ReadAllText(opened).Trim());
        }
    }
}
