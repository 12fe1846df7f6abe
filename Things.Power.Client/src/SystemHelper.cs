/*
 * Collects static helpers: forcing a shutdown, reading a MAC address, MD5 hashing, a persisted
 * install UUID, running a helper executable with retries, reading big-endian integers and
 * scheduling one daily callback. The UUID is generated once and saved through AccountHelper.
 * Service checks go through StartProcess, which blocks until the started program exits. Task
 * reuses one shared timer, so only the latest schedule is pending.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Diagnostics.PerformanceData;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using System.Windows;
using System.Runtime.InteropServices;

namespace Things.Power.Client
{
    public static class SystemHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private static Timer timer = new Timer();

        private static ElapsedEventHandler timerHandler;

        /// <summary>
        ///  关机（正常关闭）
        /// </summary>
        public static void Shutdown()
        {
            // The shutdown.exe flags mean: -s shuts down, -f forces running applications closed
            // and -t 3 waits three seconds.
            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = "shutdown.exe", Arguments = "-s -f -t 3" };
            System.Diagnostics.Process.Start(startInfo);
        }

        /// <summary>
        /// 获取 Mac 地址
        /// </summary>
        /// <returns></returns>
        public static string GetMacAddress()
        {
            try
            {
                var mac = string.Empty;
                // Interfaces are checked in enumeration order and the first non-empty address
                // wins. An empty string is returned when none has one.
                foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    mac = netInterface.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(mac))
                        break;
                }
                return mac;
            }
            catch (Exception exp)
            {
                log.Error("GetMacAddress error");
                log.Error(exp);
                return "";
            }
        }

        /// <summary>
        /// MD5 加密
        /// </summary>
        /// <param name="text">明文</param>
        /// <param name="stringFormat">X 大写  x  小写</param>
        /// <returns></returns>
        public static string MD5(string text, string stringFormat = "X2")
        {
            try
            {
                // The bytes come from Encoding.Default, so non-ASCII text depends on the system
                // code page. Each of the 16 hash bytes becomes two hex digits, e.g. 0x0A gives
                // "0A" with X2.
                return string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(text)).Select(i=>i.ToString(stringFormat)));
            }
            catch (Exception exp)
            {
                log.Error("MD5 error");
                log.Error(exp);
                // On failure the plain text is returned unchanged, so callers cannot tell a hash
                // from its input.
                return text;
            }
        }

        public static string UUID
        {
            get
            {
                var uuid = AccountHelper.UUID;
                if (string.IsNullOrWhiteSpace( uuid ))
                {
                    // A new GUID in its 36-character text form is saved, so later reads return the
                    // same value.
                    uuid = System.Guid.NewGuid().ToString();
                    AccountHelper.UUID = uuid;
                }
                return uuid;
            }
        }

        public static void WatchService()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "Things.Power.Client.Service");
            if (service == null || service.Status != ServiceControllerStatus.Running)
            {
                InstallService();
            }
        }

        /// <summary>
        /// Tries up to three times, a second apart, until the process starts. Success means only
        /// that the process started, not its exit code.
        /// </summary>
        public static void InstallService()
        {
            bool result = false;
            int tries = 0;
            do
            {
                 result = StartProcess("Things.Power.Client.Command.exe");
                 if (!result) System.Threading.Thread.Sleep(1000);
            } while (!result && ++tries < 3);
        }

        public static void UnInstallService()
        {
            bool result = false;
            int tries = 0;
            do
            {
                result = StartProcess("Things.Power.Client.Command.exe", "-u");
                if (!result) System.Threading.Thread.Sleep(1000);
            } while (!result && ++tries < 3);
        }

        public static bool StartProcess(string name, string args = null)
        {
            bool result = true;
            try
            {
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = name;
                if (!string.IsNullOrEmpty(args))
                {
                    process.StartInfo.Arguments = args;
                }
                result = process.Start();
                // This blocks the caller's thread until the started program exits. The exit code
                // is not checked.
                process.WaitForExit();
            }
            catch
            {
                return false;
            }
            return result;
        }

        public static int GetInt32(this IEnumerable<byte> data, int startIndex = 0)
        {
            // Four bytes are needed from startIndex. Null or short input returns 0, the same as a
            // real zero.
            if (data == null || data.Count() < startIndex + 4)
                return 0;
             
            var seg = data.Skip(startIndex).Take(4);
            //网络传输，大小不变
            if(BitConverter.IsLittleEndian)
                seg = seg.Reverse();
            // This is a big-endian read: bytes 00 00 01 02 give 258.
            return BitConverter.ToInt32(seg.ToArray(), 0);
        }

        public static void Task(TimeSpan time, Action action)
        {
            timer.Stop();
            if (timerHandler != null)
                timer.Elapsed -= timerHandler;

            // The span is read as a time of day today. For 18:00 at 17:30, the delay is 30 min, or
            // 1,800,000 ms.
            var subTime = time - DateTime.Now.TimeOfDay;
            // A time already passed today schedules nothing, and the timer stays stopped with the
            // old handler removed.
            if (subTime.TotalMilliseconds <= 0) return;

            timerHandler = (s, e) => {
                // System.Timers.Timer repeats by default, so stopping it here makes the callback
                // run once. The callback runs on a thread-pool thread.
                timer.Stop();
                action();
            };
            timer.Elapsed += timerHandler;
            timer.Interval = subTime.TotalMilliseconds;
            timer.Start();
        }
    }
}
