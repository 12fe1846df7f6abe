// Console start of the back-end stand-in (PowerServer.cs), not the real server.
// mono ThingsPowerServer.exe [--http 80] [--udp 24001] [--user admin] [--password admin]
//                            [--wait 60] [--close 18:00] [--files configs]
using System;
using System.Collections.Generic;
using System.Threading;

namespace Things.Power.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "--http", "80" }, { "--udp", "24001" }, { "--user", "admin" }, { "--password", "admin" },
                { "--wait", "60" }, { "--close", "18:00" }, { "--files", "configs" }
            };
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];

            var server = new PowerServer(int.Parse(options["--http"]), int.Parse(options["--udp"]), options["--user"], options["--password"],
                int.Parse(options["--wait"]), TimeSpan.Parse(options["--close"]), options["--files"], Console.Out);
            server.Start();
            Console.WriteLine("HTTP on port {0}, UDP on {1}, replies on {2}", options["--http"], options["--udp"], int.Parse(options["--udp"]) + 1);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { server.Command(line); }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
