extern alias updater;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using updater::Things.Power.Client.UpdateServices;
using Xunit;
using UpdateSettings = updater::Things.Power.Client.Update.Properties.Settings;

namespace Things.Power.Client.Tests
{
    /// <summary>
    /// One test a job, through the code beneath the windows, against the stand-in back end.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void BindStoresTheDeviceOnlyForTheRightPassword()
        {
            AccountHelper.Logout();

            var refused = Backend.Bind("wrong");
            Assert.Equal(1, (int)refused.Code);
            Assert.False(string.IsNullOrEmpty((string)refused.Message));
            Assert.False(Settings.IsLogin);

            var bound = Backend.Bind(Backend.Password);
            Assert.Equal(0, (int)bound.Code);
            Assert.True(Settings.IsLogin);
            Assert.Equal(Backend.User, Settings.UserName);
        }

        [Fact]
        public async Task BoundClientReportsItsStartRegistersAndTakesAShutdownCommand()
        {
            Backend.Bind(Backend.Password);
            var id = Settings.Id;
            var countdown = new TaskCompletionSource<int>();
            // A shutdown frame is 2A 23 03, then the big-endian id, then the big-endian seconds,
            // then 23 2A, so the seconds start at byte 7; "shutdown 5 75" puts 00 00 00 4B there,
            // which is read as 75.
            UdpHelper.RegisterHandler(data =>
            {
                if (data[2] == 3)
                {
                    countdown.TrySetResult(SystemHelper.GetInt32(data, 7));
                    UdpHelper.Reply(Settings.Id, 0);
                }
            });

            UdpHelper.NewStart(Settings.UdpServerIp, Settings.UdpServerPort, Settings.UdpServerReplyPort);

            Assert.True(Backend.Printed("startup report from device " + id));
            Assert.True(Backend.Printed("device " + id + " registered"));
            Backend.Server.Command("shutdown " + id + " 75");
            // If no frame arrives, the five-second delay wins and Assert.Same fails instead of the
            // test hanging.
            Assert.Same(countdown.Task, await Task.WhenAny(countdown.Task, Task.Delay(5000)));
            Assert.Equal(75, await countdown.Task);
            Assert.True(Backend.Printed("device " + id + " answered 0"));
        }

        [Fact]
        public void GlobalSettingStoresTheCountdownAndTheShutdownTime()
        {
            UdpHelper.GetGlobalSetting(Settings.UdpServerIp, Settings.UdpServerPort, Settings.UdpServerReplyPort);

            Assert.Equal(45, AccountHelper.ShutdownCount);
            Assert.Equal(new TimeSpan(18, 30, 0), AccountHelper.TimingShutdown);
        }

        [Fact]
        public void OvertimeSentOverUdpIsWhatOneClickCloseReads()
        {
            Backend.Bind(Backend.Password);
            UdpService.Instance.StartService(Settings.UdpServerIp, Settings.UdpServerPort, Settings.UdpServerReplyPort);

            UdpHelper.Write(Settings.Id, 4);

            Assert.True(Backend.Printed("device " + Settings.Id + " works overtime"));
            dynamic deviceInfo = JsonConvert.DeserializeObject(HttpHelper.Get(Settings.ApiRoot + "/power/devices-client/" + Settings.Id));
            Assert.True(deviceInfo.Data != null && deviceInfo.Data.IsOvertime == true);
        }

        [Fact]
        public void StartupRegistersTheClientAndFindsTheUpdaterBesideIt()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // CreateSubKey opens or creates the Run key, so the key exists before RegStartup
            // writes the client's path into it.
            Registry.CurrentUser.CreateSubKey(run).Close();

            AccountHelper.RegStartup();

            var client = typeof(AccountHelper).Assembly.Location;
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal(client, key.GetValue("Things.Power.Client"));
            Assert.Equal(Path.Combine(Path.GetDirectoryName(client), "Things.Power.Client.Update.exe"), Settings.UpdateLocation);
            Assert.True(File.Exists(Settings.UpdateLocation));
        }

        [Fact]
        public void TimedShutdownRunsOnceAndAPassedTimeArmsNothing()
        {
            var runs = 0;
            SystemHelper.Task(DateTime.Now.TimeOfDay.Add(TimeSpan.FromMilliseconds(300)), () => Interlocked.Increment(ref runs));
            Thread.Sleep(1500);
            Assert.Equal(1, runs);

            // The passed time must leave nothing armed, not even the call made just before it, so
            // runs stays 1.
            SystemHelper.Task(DateTime.Now.TimeOfDay.Add(TimeSpan.FromMilliseconds(300)), () => Interlocked.Increment(ref runs));
            SystemHelper.Task(DateTime.Now.TimeOfDay.Subtract(TimeSpan.FromMinutes(1)), () => Interlocked.Increment(ref runs));
            Thread.Sleep(1000);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void UpdaterFindsANewerClientAndDownloadsIt()
        {
            Directory.CreateDirectory(Path.Combine(Backend.Files, "power"));
            File.WriteAllText(Path.Combine(Backend.Files, "power", "client-update.json"),
                "{\"Version\":\"9.1.0\",\"Url\":\"" + Backend.Root + "/configs/power/client.zip\"}");
            File.WriteAllBytes(Path.Combine(Backend.Files, "power", "client.zip"), new byte[] { 1, 2, 3 });

            var result = JsonConvert.DeserializeObject<UpdateServiceModel>(HttpHelper.Get(Backend.Root + "/configs/power/client-update.json"));

            Assert.True(result.GetVersion() > UpdateSettings.Default.Version);
            Assert.Equal(new byte[] { 1, 2, 3 }, HttpHelper.DownloadData(result.Url));
        }
    }
}
