using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace HackAlarm.Services.Tests
{
    // Helpers for the tests: a folder of their own for the library's files, and the outbox of the web API stand-in
    static class TestEnvironment
    {
        public static void UseTempAppData()
        {
            // under Mono, LocalApplicationData is $XDG_DATA_HOME
            string dataHome = Path.Combine(Path.GetTempPath(), "HackAlarm.Services.Tests");
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public static void Run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public static IList<JObject> OutboxMessages(string recipient)
        {
            string outbox = Environment.GetEnvironmentVariable("HACKALARM_OUTBOX");
            if (!File.Exists(outbox))
                return new List<JObject>();
            return File.ReadAllLines(outbox)
                .Select(line => JObject.Parse(line))
                .Where(m => (string)m["ToAddress"] == recipient || (string)m["ToNumber"] == recipient)
                .ToList();
        }
    }
}
