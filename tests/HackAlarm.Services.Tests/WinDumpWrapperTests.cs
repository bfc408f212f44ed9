using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Resources;
using System.Threading;

using HackAlarm.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class WinDumpWrapperTests
    {
        private static readonly ResourceManager resources = new ResourceManager("HackAlarm.Services.Properties.Resources", typeof(WinDumpWrapper).Assembly);

        private readonly string email = string.Format("monitor-{0}@example.com", Guid.NewGuid());
        private readonly string sms = "+1555" + DateTime.Now.Ticks;

        // sends datagrams to ip until the monitor has recorded it
        private static void SendUntilRecorded(WinDumpWrapper monitor, string ip)
        {
            using (UdpClient client = new UdpClient())
            {
                for (int i = 0; i < 100 && !monitor.NetResults.UniqueTargetIPs.ContainsKey(ip); i++)
                {
                    client.Send(new byte[] { 1, 2, 3 }, 3, ip, 9999);
                    Thread.Sleep(200);
                }
            }
            Assert.Contains(ip, monitor.NetResults.UniqueTargetIPs.Keys);
        }

        private IList<JObject> WaitForAlerts(int count)
        {
            for (int i = 0; ; i++)
            {
                IList<JObject> alerts = TestEnvironment.OutboxMessages(email).Concat(TestEnvironment.OutboxMessages(sms)).ToList();
                if (alerts.Count >= count || i == 50)
                    return alerts;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void AlertsOnceForTrafficToAnAddressNotOnTheWhitelist()
        {
            NotificationSettings.Instance.EmailAddresses = new List<string> { email };
            NotificationSettings.Instance.SmsNumbers = new List<string> { sms };
            // loopback traffic of the alerts themselves goes to 127.0.0.1
            WhitelistIPsService.Instance.Whitelist = new Dictionary<string, bool> { { "127.0.0.1", true }, { "127.0.0.3", true } };
            WinDumpWrapper monitor = WinDumpWrapper.GetInstance();
            monitor.PathWinDump = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/windump"));
            monitor.IsTestRun = false;
            monitor.IsNotifyUser = true;
            monitor.Throttle = new MessageThrottle(1, 24, MessageThrottle.TimeUnits.Hour);

            monitor.StartMonitor();
            try
            {
                SendUntilRecorded(monitor, "127.0.0.3");
                Assert.Empty(WaitForAlerts(0));

                SendUntilRecorded(monitor, "127.0.0.2");
                IList<JObject> alerts = WaitForAlerts(2);
                Assert.Equal(2, alerts.Count);
                Assert.Equal(resources.GetString("Notify_Email_Subject"), (string)alerts[0]["EmailSubject"]);
                Assert.Equal(resources.GetString("Notify_SMS_Message"), (string)alerts[1]["SmsMessage"]);

                int packets = monitor.NetResults.ListTargetIPs.Count;
                using (UdpClient client = new UdpClient())
                {
                    client.Send(new byte[] { 1 }, 1, "127.0.0.2", 9999);
                }
                for (int i = 0; i < 50 && monitor.NetResults.ListTargetIPs.Count == packets; i++)
                    Thread.Sleep(100);
                Assert.True(monitor.NetResults.ListTargetIPs.Count > packets);
                Assert.Equal(2, WaitForAlerts(3).Count);

                // a test run alerts with the test texts, past the throttle that the first alert used up
                monitor.IsTestRun = true;
                monitor.IsNotifyUser = true;
                monitor.StartMonitor();
                SendUntilRecorded(monitor, "127.0.0.2");
                alerts = WaitForAlerts(4);
                Assert.Equal(4, alerts.Count);
                Assert.Equal(resources.GetString("Notify_Test_Email_Subject"), (string)alerts[1]["EmailSubject"]);
            }
            finally
            {
                monitor.StopMonitor();
            }

            Thread.Sleep(500);
            Assert.Empty(Process.GetProcessesByName("tcpdump"));
        }
    }
}
