using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

using HackAlarm.Services;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace HackAlarm.Example
{
    // Does with HackAlarm.Services what the HackAlarm program does: watches this computer's
    // outbound traffic, alerts the owner by email and SMS, and prints the monitoring report.
    class Program
    {
        static int Main(string[] args)
        {
            int seconds;
            if (args.Length != 3 || !int.TryParse(args[2], out seconds))
            {
                Console.WriteLine("Usage: mono HackAlarm.Example.exe <email address> <sms number> <seconds to watch>");
                return 1;
            }

            Hierarchy logRepository = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());
            log4net.Config.BasicConfigurator.Configure(logRepository);
            logRepository.Root.Level = Level.Info;

            WhitelistIPsService.Instance.LoadFromDisk();
            NotificationSettings.Instance.EmailAddresses = new List<string> { args[0] };
            NotificationSettings.Instance.SmsNumbers = new List<string> { args[1] };

            WinDumpWrapper monitor = WinDumpWrapper.GetInstance();
            monitor.PathWinDump = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/windump"));
            monitor.StartMonitor();
            Thread.Sleep(seconds * 1000);
            monitor.StopMonitor();

            NetPacketResources results = monitor.NetResults;
            results.ProcessNetAddresses(true);
            results.SaveNetAddressItemsToDisk();
            Console.WriteLine("IP\tHost\tCountry\tCity\tLast request");
            foreach (NetAddressItem item in results.NetAddresses)
            {
                Console.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", item.IpString, item.HostString, item.Country, item.City, item.LastRequestTime));
            }
            return 0;
        }
    }
}
