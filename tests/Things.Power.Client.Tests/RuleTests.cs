/*
 * Pins down the helpers' contracts: AccountHelper values stored and then cleared through Logout,
 * the byte layout of a UDP frame and how GetInt32 treats short input, that the service install
 * returns, and what the HTTP helpers give on a 404.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Things.Power.Client.Tests
{
    /// <summary>
    /// The rules the jobs rest on: stored state, UDP frames and HTTP failures.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void RegistryValuesRoundTripAndMissingOnesReadAsDefaults()
        {
            AccountHelper.Logout();
            // Logout reports whether it removed anything: it gives false right after the first
            // call, and true once values have been set.
            Assert.False(AccountHelper.Logout());
            Assert.Equal(0, AccountHelper.ComputerId);
            Assert.False(Settings.IsLogin);
            Assert.Equal("", AccountHelper.Name);
            Assert.Equal(DateTime.MinValue, AccountHelper.LastTime);
            Assert.Equal(TimeSpan.Zero, AccountHelper.TimingShutdown);
            Assert.Equal(0, AccountHelper.ShutdownCount);

            var uuid = SystemHelper.UUID;
            Assert.Equal(uuid, SystemHelper.UUID);
            Assert.Equal(uuid, AccountHelper.UUID);

            var time = new DateTime(2026, 12, 13, 8, 15, 30, 500);
            AccountHelper.ComputerId = 7;
            AccountHelper.LastTime = time;
            AccountHelper.TimingShutdown = new TimeSpan(17, 30, 0);
            Assert.True(Settings.IsLogin);
            // LastTime keeps whole seconds only, so 08:15:30.500 reads back as 08:15:30.
            Assert.Equal(time.AddMilliseconds(-500), AccountHelper.LastTime);
            Assert.Equal(new TimeSpan(17, 30, 0), AccountHelper.TimingShutdown);

            Assert.True(AccountHelper.Logout());
            Assert.False(Settings.IsLogin);
            Assert.Equal("", AccountHelper.UUID);
        }

        [Fact]
        public void FramesCarryTheCodeAndABigEndianId()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                // The send and reply ports both point at the peer, so the frame written next lands
                // there.
                UdpService.Instance.StartService("127.0.0.1", port, port);
                UdpHelper.Write(258, 4);

                var from = new IPEndPoint(IPAddress.Any, 0);
                var frame = peer.Receive(ref from);
                // Id 258 is 0x00000102, so bytes 3 to 6 are 0 0 1 2, between the 2A 23 4 header
                // and the 23 2A tail.
                Assert.Equal(new byte[] { 0x2A, 0x23, 4, 0, 0, 1, 2, 0x23, 0x2A }, frame);
                Assert.Equal(258, SystemHelper.GetInt32(frame, 3));
                // From byte 6 only three bytes remain, and GetInt32 gives 0 for that, as it does
                // for null.
                Assert.Equal(0, SystemHelper.GetInt32(frame, 6));
                Assert.Equal(0, SystemHelper.GetInt32(null));
            }
        }

        [Fact]
        public void ServiceInstallReturnsWhenItsCommandCannotStart()
        {
            // Wait(10000) turns a hang into a failed assertion.
            Assert.True(Task.Run(() => SystemHelper.InstallService()).Wait(10000));
        }

        [Fact]
        public void HttpFailuresGiveEmptyTextOrNull()
        {
            Assert.Equal("", HttpHelper.PostJson(Backend.Root + "/missing", new { id = 1 }));
            Assert.Equal("", HttpHelper.Get(Backend.Root + "/missing"));
            Assert.Null(HttpHelper.DownloadData(Backend.Root + "/missing"));
        }
    }
}
