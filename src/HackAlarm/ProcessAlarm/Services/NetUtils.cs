/*
 * Static helpers for the network side of the alarm: they find which local IPv4 address and adapter
 * carry outbound traffic, turn IPs into host names, and open a URL in a browser. Both
 * local-address methods use the same probe: a UDP socket is connected to the host named in the
 * resources, and the local address the OS bound it to is read back. A UDP connect sends no
 * datagram. Reverse lookups go through the native PTR query in DnsGetPtrRecord and fall back to
 * the input IP. Several methods log their failures and return null or the input instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

using log4net;

namespace HackAlarm.Services
{
    public static class NetUtils
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Returns the local IPv4 address the OS picks as the source for reaching the probe host.
        /// Returns null, with the error logged, if the socket cannot be created or connected.
        /// </summary>
        public static IPAddress GetPrimaryLocalIP()
        {
            IPAddress result = null;
            // see: http://stackoverflow.com/questions/11660101/get-external-and-local-ip-addresses
            try
            {
                using (Socket testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    testSocket.Connect(Properties.Resources.OutboundProbeHost, 65530);
                    // For a UDP socket LocalEndPoint is assigned by Connect, so this read has to
                    // come after it.
                    result = ((IPEndPoint)testSocket.LocalEndPoint).Address;
                }
            }
            catch(Exception e)
            {
                log.ErrorFormat("Error getting PrimaryLocalIP: {0}", e.ToString());
            }

            return result;
        }


        /// <summary>
        /// Compares the probed local address with every unicast address of every adapter. There is
        /// no break, so if several adapters list that address, the last one enumerated wins. Null
        /// means no adapter matched or an error occurred; errors are logged.
        /// </summary>
        public static NetworkInterface GetPreferredOutboundNIC()
        {
            NetworkInterface result = null;
            // see: http://stackoverflow.com/questions/11660101/get-external-and-local-ip-addresses

            try
            {
                using (Socket testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    testSocket.Connect(Properties.Resources.OutboundProbeHost, 65530);
                    IPAddress localIP = ((IPEndPoint)testSocket.LocalEndPoint).Address;
                    log.DebugFormat("localIP: {0}", localIP.ToString());

                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.Equals(localIP))
                            {
                                log.InfoFormat("Found Interface for Local IP name: {0}, id: {1}, desc: {2}", ni.Name, ni.Id, ni.Description);
                                result = ni;
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Error geting PreferredOutboundNIC: {0}", e.ToString());
            }

            return result;


        }

        /// <summary>
        /// Does a blocking reverse lookup for each string, in input order. Nothing is caught, so
        /// one unparsable string or one failed lookup throws out of the whole call and the partial
        /// list is lost.
        /// </summary>
        public static IList<IPHostEntry> GetHostsFromIPs(IList<string> listIPs)
        {
            List<IPHostEntry> result = new List<IPHostEntry>();

            foreach (string sIP in listIPs)
            {
                IPAddress ipAddress = IPAddress.Parse(sIP);
                IPHostEntry ipHostInfo = Dns.GetHostEntry(ipAddress);
                result.Add(ipHostInfo);
            }

            return result;
        }

        /// <summary>
        /// If an IP's lookup throws, the IP string itself is added in place of a host name, so the
        /// result has one entry per input. Parsing sits outside the try, so a malformed string
        /// still throws.
        /// </summary>
        public static ICollection<string> GetHostStringsFromIPs(ICollection<string> listIPs)
        {
            List<string> result = new List<string>();

            foreach (string sIP in listIPs)
            {
                IPAddress ipAddress = IPAddress.Parse(sIP);
                try
                {
                    IPHostEntry ipHostInfo = Dns.GetHostEntry(ipAddress);
                    result.Add(ipHostInfo.HostName);
                }
                catch (Exception e)
                {
                    log.DebugFormat("Warning GetHostStringsFromIPs: {0}", e.ToString());
                    result.Add(sIP);
                }
            }

            return result;
        }


        /// <summary>
        /// Null or empty input gives an empty string. If no PTR name is found, the input comes back
        /// unchanged, so callers can display the result either way.
        /// </summary>
        public static string GetReverseDNS(string ip, int millisecondsTimeout = 10000)
        {
            if (string.IsNullOrEmpty(ip))
                return "";
 
            List<string> octets = new List<string>(ip.Split('.'));
            octets.Reverse();
            string result = DnsGetPtrRecord(string.Join(".", octets.ToArray()) + ".in-addr.arpa");
            if (result == null)
            {
                result = ip;
            }
            return result;
        }

        /// <summary>
        /// This delegate has the same signature as Dns.GetHostEntry(string), so that lookup can be
        /// started with BeginInvoke and waited on with a timeout.
        /// </summary>
        delegate IPHostEntry GetHostEntryHandler(string ip);

        /// <summary>
        /// Waits up to millisecondsTimeout for the lookup. On a timeout or any exception it returns
        /// the input IP. A timed-out lookup is not cancelled and keeps running.
        /// </summary>
        private static string GetReverseDNSAsync(string ip, int millisecondsTimeout = 10000)
        {
            string result = ip;
            try
            {
                GetHostEntryHandler callback = new GetHostEntryHandler(Dns.GetHostEntry);
                IAsyncResult ar = callback.BeginInvoke(result, null, null);
                if (ar.AsyncWaitHandle.WaitOne(millisecondsTimeout, false))
                {
                    return callback.EndInvoke(ar).HostName;
                }
                else
                {
                    return ip;
                }
            }
            catch (Exception)
            {
                return ip;
            }
        }

        

        /// <summary>
        /// The exact wide-character entry point means lpstrName is marshaled as UTF-16. The list
        /// returned in ppQueryResultsSet is native memory and must be released with
        /// DnsRecordListFree.
        /// </summary>
        [DllImport("Dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern int DnsQuery(string lpstrName, short wType, int options, IntPtr pExtra, ref IntPtr ppQueryResultsSet, IntPtr pReserved);
        [DllImport("Dnsapi.dll", EntryPoint = "DnsRecordListFree", SetLastError = true)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int freeType);

        /// <summary>
        /// Managed view of the fixed head of a native DNS record, read with Marshal.PtrToStructure.
        /// Field order and sizes must match the native layout. pNameHost sits where the record data
        /// begins, which for a PTR record is the target host name pointer. Only pNext, wType and
        /// pNameHost are read.
        /// </summary>
        private struct DnsRecordPtr
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameHost;
        }

        /// <summary>
        /// Returns the first PTR target name found for the given in-addr.arpa name. Returns null if
        /// the name does not exist, the query fails, or the answer holds no PTR record.
        /// </summary>
        private static string DnsGetPtrRecord(string domain)
        {
            IntPtr ptrRecord = IntPtr.Zero;
            short DNS_TYPE_PTR = 12;
            try
            {
                int result = DnsQuery(domain, DNS_TYPE_PTR, 4096, IntPtr.Zero, ref ptrRecord, IntPtr.Zero);
                // A no-records status triggers one retry with the other option value. The retry's
                // status replaces the first one.
                if (result == 9501) // #define DNS_INFO_NO_RECORDS 9501L
                {
                    result = DnsQuery(domain, DNS_TYPE_PTR, 4104, IntPtr.Zero, ref ptrRecord, IntPtr.Zero); // includes dnscache
                }
                if (result == 9003) // #define DNS_ERROR_RCODE_NAME_ERROR 9003L (NXDOMAIN)
                {
                    return null;
                }
                if (result != 0)
                {
                    return null;
                }
                for (IntPtr nextRecord = ptrRecord;
                     nextRecord != IntPtr.Zero;
                     )
                {
                    DnsRecordPtr recordPtr = (DnsRecordPtr)Marshal.PtrToStructure(nextRecord, typeof(DnsRecordPtr));
                    if (recordPtr.wType == DNS_TYPE_PTR) // because all sorts of crap comes back
                    {
                        // The host name is copied into a managed string here, before the finally
                        // block frees the native list it points into.
                        return Marshal.PtrToStringUni(recordPtr.pNameHost);
                    }
                    nextRecord = recordPtr.pNext;
                }
                return null;
            }
            finally
            {
                // Runs on every exit, including the early null returns, so a list returned by
                // DnsQuery is freed exactly once.
                if (ptrRecord != IntPtr.Zero)
                {
                    DnsRecordListFree(ptrRecord, 1); // #define DnsFreeRecordList 1
                }
            }
        }

        public static string GetHostEntry_SLOW(string sIP)
        {
            return sIP;
         }


        /// <summary>
        /// First tries to open strUrl through the shell. If that raises a Win32Exception, it starts
        /// the registry-resolved browser executable with the URL as its argument. All failures,
        /// including one in the fallback, are logged and not rethrown, so callers cannot tell that
        /// nothing opened.
        /// </summary>
        public static void OpenUrlInDefaultBrowser(string strUrl)
        {
            log.InfoFormat("OpenUrlInDefaultBrowser. URL: {0}", strUrl);

            try
            {
                System.Diagnostics.Process.Start(strUrl);
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // Only this one code gets the no-browser message. Every Win32Exception, whatever
                // its code, then goes on to the registry fallback.
                if (noBrowser.ErrorCode == -2147467259)
                {
                    log.ErrorFormat("Error opening URL. No browswer was detected. URL: {0} Message: {1} Exception: {2}", strUrl, noBrowser.Message, noBrowser.ToString());
                }
                else
                {
                    log.ErrorFormat("Error System.ComponentModel.Win32Exception while opening web browser with URL: {0} Exception: {1}", strUrl, noBrowser.ToString());
                }

                try
                {
                    log.InfoFormat("Try opening again using GetDefaultBroswerPath. URL: {0}", strUrl);
                    System.Diagnostics.Process.Start(GetDefaultBrowserPath(), strUrl);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Error trying to find default browser and open URL: {0} Exception: {1}", strUrl, e.ToString());
                }
            }
            catch (System.Exception e)
            {
                log.ErrorFormat("Error opening web browser with URL: {0} Exception: {1}", strUrl, e.ToString());
            }

        }

        /// <summary>
        /// If the per-user UserChoice key exists, its ProgId replaces $BROWSER$, so a ProgId X
        /// gives X\shell\open\command under HKEY_CLASSES_ROOT. Without that key it reads the HTTP
        /// open command in HKEY_CLASSES_ROOT, and failing that the per-user http association key.
        /// Any failure, including a missing key or value, is logged and rethrown wrapped.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            string urlAssociation = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
            string browserPathKey = @"$BROWSER$\shell\open\command";

            string result = null;
            RegistryKey userChoiceKey = null;
            RegistryKey httpKey = null;

            try
            {

                //Read default browser path from userChoiceLKey
                userChoiceKey = Registry.CurrentUser.OpenSubKey(urlAssociation + @"\UserChoice", false);

                //If user choice was not found, try machine default
                if (userChoiceKey == null)
                {
                    //Read default browser path from Win XP registry key
                    httpKey = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                    //If browser path wasn’t found, try Vista registry key
                    if (httpKey == null) 
                        httpKey = Registry.CurrentUser.OpenSubKey(urlAssociation, false);

                    result = CleanifyBrowserPath(httpKey.GetValue(null) as string);
                    httpKey.Close();

                    return result;
                }
                else
                {

                    // OK. We have a user choice key. Now resolve the executable by substituting in browserPathKey.
                    string progId = userChoiceKey.GetValue("ProgId").ToString();
                    userChoiceKey.Close();
                    string browserPathKeyResolved = browserPathKey.Replace("$BROWSER$", progId);

                    RegistryKey pathKey = Registry.ClassesRoot.OpenSubKey(browserPathKeyResolved, false);
                    string defaultBrowserPath = CleanifyBrowserPath(pathKey.GetValue(null) as string);
                    pathKey.Close();

                    result = defaultBrowserPath;
                }

            }
            catch (Exception e)
            {
                log.ErrorFormat("Error in GetDefaultBrowserPath: {0}", e.ToString());
                throw new Exception("Error in GetDefaultBrowserPath", e);
            }


            return result;
        }

        /// <summary>
        /// Returns the text between the first two double quotes, so a value like "C:\b\browser.exe"
        /// -- "%1" yields C:\b\browser.exe. A value with no quote throws IndexOutOfRangeException
        /// and a null value throws NullReferenceException; GetDefaultBrowserPath wraps both.
        /// </summary>
        private static string CleanifyBrowserPath(string p)
        {
            //Get rid of quotes and command-line arguments from browser operation path value in register.
            return p.Split('"')[1];
        }
     
    }
}
