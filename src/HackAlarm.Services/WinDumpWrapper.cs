/*
 * Runs WinDump as a hidden child process to watch traffic sent from this machine and raises alerts
 * when a packet leaves the private address ranges. StartMonitor builds a capture filter, starts
 * the process and reads its standard output line by line. Each line is stored in NetResults, then
 * parsed for a destination IP, which is recorded and passed to the notification step. One shared
 * instance holds the process handle, so starting again first stops the previous capture. After one
 * alert, IsNotifyUser stays false until something sets it back, so later packets are only
 * recorded.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace HackAlarm.Services
{
    public class WinDumpWrapper
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced with a fresh object at each StartMonitor, so results from an earlier capture
        /// are dropped; the output handlers write to whichever object is current.
        /// </summary>
        NetPacketResources netResults = new NetPacketResources();
        public NetPacketResources NetResults
        {
            get { return netResults; }
            set { netResults = value; }
        }

        /// <summary>
        /// StartMonitor runs the executable at PathWinDump followed by \bin\WinDump.exe.
        /// </summary>
        public string PathWinDump { get; set; } = "";

        /// <summary>
        /// Gate for alerts: NotifyUser clears it on the first non-whitelisted destination, so it
        /// must be set to true again before another alert can go out.
        /// </summary>
        public bool IsNotifyUser { get; set; } = true;

        /// <summary>
        /// Limits real alerts to one per 24 hours; test runs skip this check.
        /// </summary>
        public MessageThrottle Throttle { get; set; } = new MessageThrottle(1, 24, MessageThrottle.TimeUnits.Hour);

        /// <summary>
        /// Handle of the running capture process, or null when none runs; StartMonitor replaces it
        /// and StopMonitor clears it.
        /// </summary>
        Process p;
        private bool monitorWebTraffic = false;
        public bool MonitorWebTraffic { get { return monitorWebTraffic; } set { monitorWebTraffic = value; } }

        /// <summary>
        /// In test mode the filter keeps HTTP and HTTPS traffic, the throttle is skipped and the
        /// test message texts are sent.
        /// </summary>
        private bool isTestRun = false;
        public bool IsTestRun { get { return isTestRun; } set { isTestRun = value; } }

        private WinDumpWrapper()
        {
        }

        // Problem : Create a Singleton that is thread-safe (http://csharpindepth.com/Articles/General/Singleton.aspx)
        private static WinDumpWrapper instance = null;
        /// <summary>
        /// Double-checked locking: the unlocked check avoids taking the lock once the instance
        /// exists, and the second check inside the lock stops two threads that both saw null from
        /// each creating one.
        /// </summary>
        public static WinDumpWrapper GetInstance()
        {
            if (instance == null)
            {
                lock (typeof(WinDumpWrapper))
                {
                    if (instance == null)
                    {
                        instance = new WinDumpWrapper();
                    }
                }
            }
            return instance;
        }

        public void StartMonitor()
        {
            NetResults = new NetPacketResources();

            // Stops any earlier process before the new one starts, so only one WinDump capture
            // feeds the handlers at a time.
            StopMonitor();

            // Without a local IP the src host clause is left out, so the capture runs but is not
            // restricted to packets from this address; without a NIC the method returns and
            // nothing is started.
            IPAddress primaryLocalIP = NetUtils.GetPrimaryLocalIP();
            string localIP = "";
            if (primaryLocalIP != null)
            {
                localIP = primaryLocalIP.ToString();
            }
            else
            {
                log.ErrorFormat("Cannot find Local IP to monitor.");
            }

            NetworkInterface netInterface = NetUtils.GetPreferredOutboundNIC();
            string primaryNicId = "";
            if (netInterface != null)
            {
                primaryNicId = netInterface.Id;
            }
            else
            {
                log.ErrorFormat("Cannot find primary NIC to monitor.");
                return;
            }
            // Capture devices are named \Device\NPF_ followed by the adapter Id.
            string strNIC = "\\Device\\NPF_" + primaryNicId;

            string pathWinDumpExe = PathWinDump + "\\bin\\WinDump.exe";

            string strNotArp = "not arp";
            string strLocalIP = !String.IsNullOrEmpty(localIP) ? string.Format("and src host {0}", localIP) : "";
            // Drops packets whose source and destination both lie in 10/8, 172.16/12 or 192.168/16
            // (or go to broadcast), so only traffic leaving the local network reaches the parser.
            string strExcludeLans = "not (src net (10 or 172.16/12 or 192.168/16) and dst net (10 or 172.16/12 or 192.168/16 or 255.255.255.255))";
            string strWebTraffic = "";
            if (isTestRun)
            {
                //Include web all web traffic to test
                strWebTraffic = "";
            }
            else if (!MonitorWebTraffic)
            {
                strWebTraffic = "and not (port http or https)";
            }
            string monitorCommand = string.Format(
                " -i {0} -lnNqt {1} {2} and {3} {4}"
                , strNIC
                , strNotArp
                , strLocalIP
                , strExcludeLans
                , strWebTraffic
            );
            log.Debug($"Monitor command: {monitorCommand}");

            var startInfo = new ProcessStartInfo();
            p = new Process();
            startInfo.FileName = pathWinDumpExe;
            startInfo.Arguments = monitorCommand;
            startInfo.CreateNoWindow = true;
            // OutputDataReceived fires only with standard output redirected and UseShellExecute
            // false; BeginOutputReadLine after Start begins the asynchronous line reads.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;
            startInfo.UseShellExecute = false;
            p.StartInfo = startInfo;
            p.OutputDataReceived += new DataReceivedEventHandler(ProcessOutputDataReceived);
            p.Exited += new EventHandler(P_Exited);
            p.Start();
            p.BeginOutputReadLine();
        }

        private void P_Exited(object sender, EventArgs e)
        {
            log.Warn($"Process windump exited sooner then expected: {e.ToString()}");
        }

        /// <summary>
        /// Runs once per output line on a thread-pool thread; e.Data is null when the stream
        /// closes, so a null entry is added to ListPackets while ProcessMessage ignores it.
        /// </summary>
        private void ProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            log.Debug($"Received output: {e.Data}");
            NetResults.ListPackets.Add(e.Data);
            ProcessMessage(e.Data);
        }

        private void ProcessMessage(string msg)
        {
            if (String.IsNullOrEmpty(msg))
                return;

            string regPattern = @"IP ((?:\d{1,3}\.){3}\d{1,3})\.(\d+) > ((?:\d{1,3}\.){3}\d{1,3})\.(\d+): (tcp|UDP)";
            Match m = Regex.Match(msg, regPattern, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string targetIP = m.Groups[3].Value;
                log.DebugFormat("Message logged for targetIP: {0}", targetIP);
                NetResults.AddTargetIP(targetIP);
                NotifyUser(targetIP);
            }
        }

        private void NotifyUser(string targetIP)
        {
            if (!IsNotifyUser)
                return;

            // Check if targetIP is in whitelist
            WhitelistIPsService w = WhitelistIPsService.Instance;
            // Only the presence of the key counts, not its bool value, and a null whitelist means
            // nothing is whitelisted.
            if (w.Whitelist != null && w.Whitelist.ContainsKey(targetIP))
                return;

            // Don't send notifications until user verifies in the control panel
            IsNotifyUser = false;

            // Check message throttle limits : Unless this is a test msg, then always notify.
            if (!IsTestRun && !Throttle.IsAllowMessage())
            {
                // IsNotifyUser is already cleared at this point, so this alert is lost and no
                // later one goes out until the flag is reset.
                log.Warn($"Cannot Notify User due to Message Throttle. {Throttle.ToString()}");
                return;
            }

            log.InfoFormat("Notify User. Traffic to IP: {0}", targetIP);

            NotificationSettings n = NotificationSettings.Instance;

            // Choose test message or production message
            var strEmailSubject = Properties.Resources.Notify_Email_Subject;
            var strEmailBody = Properties.Resources.Notify_Email_Body;
            var strSmsMsg = Properties.Resources.Notify_SMS_Message;
            if (IsTestRun)
            {
                strEmailSubject = Properties.Resources.Notify_Test_Email_Subject;
                strEmailBody = Properties.Resources.Notify_Test_Email_Body;
                strSmsMsg = Properties.Resources.Notify_Test_SMS_Message;
            }

            // send email notification
            bool bEmailSent = true;
            EmailService email = new EmailService();
            foreach (var emailAddr in n.EmailAddresses)
            {
                // SendEmail is evaluated before the &&, so every address is tried even after a
                // failure; bEmailSent ends false if any send failed and stays true when there are
                // no addresses.
                bEmailSent = email.SendEmail(emailAddr, strEmailSubject, strEmailBody, true) && bEmailSent;
            }
            if (!bEmailSent)
            {
                // MessageBox.Show blocks the calling output-handler thread until the user
                // dismisses it.
                MessageBox.Show("Failed to send email.", "HackAlarm: Email Failed.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // send sms notification
            bool bSmsSent = true;
            SmsService sms = new SmsService();
            foreach (var smsNum in n.SmsNumbers)
            {
                // Same pattern as email: every number is tried, and an empty list counts as
                // success.
                bSmsSent = sms.SendSms(smsNum, strSmsMsg) && bSmsSent;
            }
            if (!bSmsSent)
            {
                MessageBox.Show("Failed to send sms.", "HackAlarm: SMS Failed.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            log.Error($"Received ERROR from windump process: {e.Data}");
            NetResults.ListPackets.Add(e.Data);
        }

        public void StopMonitor()
        {
            log.InfoFormat("StopMonitor, ThreadName: {0}", Thread.CurrentThread.Name);
            if (p != null)
            {
                try
                {
                    // Any of these calls can throw, for example when reading was never started or
                    // the process has already exited; the catch then still tries to dispose the
                    // handle.
                    p.CancelOutputRead();
                    p.CloseMainWindow();
                    p.Kill();
                    p.Close();
                    p.Dispose();
                }
                catch (Exception ex)
                {
                    log.Warn($"Exception in StopMonitor: {ex.ToString()}");
                    try
                    {
                        p.Dispose();
                    }
                    catch { }
                }
                // Cleared on both paths, so a second StopMonitor does nothing and the next
                // StartMonitor creates a new process.
                p = null;
            }
        }

        /// <summary>
        /// Starts asynchronous GET requests to a fixed set of public sites and returns without
        /// waiting. The outbound packets pass the capture filter only when the run is a test or
        /// MonitorWebTraffic is set. Download errors are reported through each WebClient's
        /// completion event, not this catch, which only sees errors from starting a request.
        /// </summary>
        public void SendTestRequests()
        {
            List<string> testUrls = new List<string> {
                "http://www.yandex.ru",
                "http://www.Rozee.pk",
                "http://www.Shaparak.ir",
                "http://www.Intoday.in",
                "http://www.Ooredoo.qa",
                "http://www.Aa.com.tr",
                "http://www.gov.qa",
                "http://www.Yemen.net.ye",
                "http://www.france.fr",
                "http://www.google.sa",
                "http://www.baidu.com",
                "http://www.yellowpages.com.eg",
                "http://www.Google.co.in",
                "http://www.Amazon.in",
                "http://www.google.com",
            };
            foreach (var uri in testUrls)
            {
                if (!String.IsNullOrEmpty(uri))
                {
                    try
                    {
                        log.DebugFormat("Requesting test URL: {0}", uri);
                        WebClient wc = new WebClient();
                        wc.DownloadStringAsync(new Uri(uri));
                    }
                    catch (Exception ex)
                    {
                        log.DebugFormat("Error requesting test URL: {0}", ex.ToString());
                    }
                }
            }
        }
    }
}
