using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Things.Power.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Things.Power.Client.Tests
{
    /// <summary>
    /// One stand-in back end on loopback for all tests, with the client's settings pointed at it.
    /// </summary>
    public static class Backend
    {
        public const string User = "office", Password = "secret";
        public static readonly string Files = Path.Combine(Path.GetTempPath(), "things-power-configs");
        public static readonly string Root;
        public static readonly PowerServer Server;
        private static readonly StringWriter printed = new StringWriter();
        private static readonly TextWriter log = TextWriter.Synchronized(printed);

        static Backend()
        {
            Directory.CreateDirectory(Files);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The 45-second wait and the 18:30 close are the values
            // GlobalSettingStoresTheCountdownAndTheShutdownTime expects back.
            Server = new PowerServer(port, port, User, Password, 45, new TimeSpan(18, 30, 0), Files, log);
            Server.Start();
            Root = "http://127.0.0.1:" + port;
            Settings.ApiRoot = Root + "/api/2.5.0";
            Settings.UdpServerIp = "127.0.0.1";
            Settings.UdpServerPort = port;
            Settings.UdpServerReplyPort = port + 1;
        }

        /// <summary>
        /// The post that MainWindow.BindUserInfo_Click makes, storing the device as it does on Code 0.
        /// </summary>
        public static dynamic Bind(string password)
        {
            dynamic data = JsonConvert.DeserializeObject(HttpHelper.PostJson(Settings.ApiRoot + "/power/computer-bind", new
            {
                userName = User,
                password,
                uuid = SystemHelper.UUID,
                deviceCode = "PC-01",
                versionName = Settings.Version.ToString(),
                type = 1,
                name = ""
            }));
            if (data.Code == 0)
            {
                Settings.Id = (int)data.Data.Id;
                Settings.UserName = (string)data.Data.Name;
            }
            return data;
        }

        /// <summary>
        /// Waits up to 20 seconds for the stand-in to print the text.
        /// </summary>
        public static bool Printed(string text)
        {
            for (var i = 0; i < 200; i++)
            {
                lock (log)
                {
                    if (printed.ToString().Contains(text))
                        return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
