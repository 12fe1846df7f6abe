/*
 * Brings the client online with the server. A background task reports startup over HTTP and
 * retries every 5 seconds until the reply's Code is 0. It then starts the UDP service and a
 * 30-second heartbeat timer. Every field is static, so the upload flag, service flag, heartbeat
 * bytes and timer exist once per process. Commands are framed as a start marker, an operation
 * code, the id as four big-endian bytes and an end marker. The heartbeat carries an endpoint
 * string in place of the end marker, and a failed heartbeat stops the timer and rebuilds the UDP
 * service on a new task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Timers;

namespace Things.Power.Client
{
    public class UdpHelper
    {
        private static NLog.Logger log=NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once UdpService.StartService succeeds. setUdp loops until it is true, and Restart
        /// clears it to force a new start.
        /// </summary>
        private static bool isServiceStart = false;

        /// <summary>
        /// Shared by NewStart and Start: once either gets Code 0, both retry loops end, and a later
        /// call to either skips the HTTP report and goes straight to setUdp.
        /// </summary>
        private static bool isUpload = false;

        /// <summary>
        /// The bytes sent on every timer tick; SetHeartbeat replaces the whole list rather than
        /// editing it in place.
        /// </summary>
        private static List<byte> heartbeatData = new List<byte>();

        private static Timer timer = null;

        public static DateTime UpdateTime = DateTime.Now;

        public static void NewStart(string ip, int port, int replyPort)
        {
            // Captured once here, so every retry sends the same duration rather than a growing
            // one.
            var startupRunTime = DateTime.Now - AccountHelper.NowStartTime;
            var preEndTime = AccountHelper.PreEndTime;
            log.Info("进入开机请求,传递的参数："+Settings.ApiRoot+"-----"+Settings.Id+"----"+ AccountHelper.UUID+"-----"+ startupRunTime + "----" + AccountHelper.PreEndTime + "-----" + AccountHelper.PreRunTime + "----" + AccountHelper.PreStartTime);
            // Runs on a worker task so the caller returns at once, because the retry loop and
            // setUdp can block for a long time.
            Task.Factory.StartNew(() =>
            {
                while (!isUpload)
                {
                    try
                    {
                        var result = HttpHelper.PostJson(Settings.ApiRoot + "/power/report-startuptime", new
                        {
                            clientId = Settings.Id,
                            uuId = AccountHelper.UUID,
                            startupRunTime = startupRunTime,
                            preEndTime = preEndTime,
                            preRunTime = AccountHelper.PreRunTime,
                            preStartTime = AccountHelper.PreStartTime
                        });
                        log.Info(((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Code);
                        log.Info("/power/report-startuptime结果："+ ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Code+"---"+result);
                        // Success means a non-blank reply whose Code field equals 0; any other
                        // reply keeps the loop going.
                        isUpload = string.IsNullOrWhiteSpace(result) ? false : ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Code == 0;
                    }
                    catch(Exception ex)
                    {
                        log.Info("开机请求接口错误ex:"+ex.ToString());
                        continue;
                    }
                    finally
                    {
                        // Runs after success, after failure and after the continue, so every
                        // attempt, including the successful one, is followed by a 5-second pause.
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                // Reached only after the report succeeds, so UDP is not started while the server
                // refuses or cannot be reached.
                setUdp(ip, port, replyPort);
            });
        }

        /// <summary>
        /// 开机请求
        /// </summary>
        public static void Start(string ip, int port, int replyPort)
        {
            var startupRunTime=DateTime.Now - AccountHelper.NowStartTime;
            Task.Factory.StartNew(() =>
            {
                while (!isUpload)
                {
                    try
                    {
                        var result = HttpHelper.PostJson(Settings.ApiRoot + "/power/computer-start", new
                        {
                            clientId = Settings.Id,
                            uploadDate = AccountHelper.LastTime,
                            version = Settings.Version,
                            uuid= AccountHelper.UUID,
                            startupRunTime= startupRunTime,
                            preEndTime= AccountHelper.PreEndTime,
                            preRunTime = AccountHelper.PreRunTime,
                            preStartTime = AccountHelper.PreStartTime
                        });
                        // Same success rule as NewStart, but exceptions are swallowed without
                        // logging and retried after the 5-second pause.
                        isUpload = string.IsNullOrWhiteSpace(result) ? false : ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Code == 0;
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                setUdp(ip, port, replyPort);
            });
        }
        /// <summary>
        /// 拉取关机时间
        /// </summary>
        public static void GetGlobalSetting(string ip, int port, int replyPort)
        {
            // A blank reply leaves ShutdownCount and TimingShutdown unchanged.
            var result = HttpHelper.PostJson(Settings.ApiRoot + "/office/get/global", new { clientId = Settings.Id });
            if (!string.IsNullOrWhiteSpace(result))
            {
                AccountHelper.ShutdownCount = ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Data.ShutdownWaitTime;
                var shutdown = ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(result)).Data.AutoClose;
                // AutoClose Hour and Minute become a time of day with zero seconds; for example,
                // Hour 18 and Minute 30 give 18:30:00.
                AccountHelper.TimingShutdown = new TimeSpan(Convert.ToInt32(shutdown.Hour), Convert.ToInt32(shutdown.Minute), 0);
            }
        }

        private static void setUdp(string ip, int port, int replyPort)
        {
            // Retries StartService every 30 seconds until it does not throw. If the flag is
            // already set, the loop is skipped.
            while (!isServiceStart)
            {
                try
                {
                    UdpService.Instance.StartService(ip, port, replyPort);
                    isServiceStart = true;
                }
                catch (Exception ex)
                {
                    System.Threading.Thread.Sleep(1000 * 30);
                }
            }
            // The registration frame is sent once per successful start, before any heartbeat.
            Write(Settings.Id, PowerOperateCode.上报注册);
            SetHeartbeat(Settings.Id, new IPEndPoint(0, port));
            // Created disabled and started only after the Elapsed handler is attached, so no tick
            // fires without the handler.
            timer = new Timer(1000 * 30) { Enabled = false };
            timer.Elapsed += (s, e) =>
            {
                try
                {
                    AccountHelper.LastTime = DateTime.Now;
                    if (DateTime.Now > UpdateTime.AddSeconds(35))
                    {
                        SetHeartbeat(Settings.Id, new IPEndPoint(0, 0));
                    }
                    UdpService.Instance.Write(heartbeatData);
                }
                catch
                {
                    // Any failure in the tick, including the send, stops this timer and rebuilds
                    // the service.
                    Restart(ip, port, replyPort);
                }
            };
            timer.Start();
        }

        private static void Restart(string ip, int port, int replyPort)
        {
            // Stopped before the new setUdp runs on its own task and replaces the shared timer, so
            // no further ticks fire on this timer and the new one keeps running.
            timer.Stop();
            Task.Factory.StartNew(() =>
            {
                // Cleared so that setUdp calls StartService again instead of going straight to a
                // new timer.
                isServiceStart = false;
                setUdp(ip, port, replyPort);
            });
        }

        /// <summary>
        /// Closes the shared UDP service; the heartbeat timer and the static flags are not touched
        /// here.
        /// </summary>
        public static void Close()
        {
            UdpService.Instance.Close();
        }
        /// <summary>
        /// Only one handler is kept, so a later call replaces the earlier one.
        /// </summary>
        public static void RegisterHandler(Action<byte[]> action)
        {
            UdpService.Instance.Handler = action;
        }

        /// <summary>
        /// 设置心跳包数据，格式|252402|设备ID|IP:端口$%|
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="ip"></param>
        public static void SetHeartbeat(int userId, IPEndPoint ip)
        {
            // Any exception leaves the previous heartbeatData in place.
            try
            {
                var tempList = new List<byte>();
                tempList.AddRange(new byte[] { 0x25, 0x24, PowerOperateCode.心跳 });
                // The id is written big-endian whatever the host order; for example, 258 becomes
                // 00 00 01 02.
                if (BitConverter.IsLittleEndian)
                    tempList.AddRange(BitConverter.GetBytes(userId).Reverse());
                else
                    tempList.AddRange(BitConverter.GetBytes(userId));
                tempList.AddRange(Encoding.UTF8.GetBytes(string.Format("{0}$%", ip)));
                // The new list is built in full before it replaces heartbeatData, so the timer never
                // sends a half-built packet.
                heartbeatData = tempList;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 设置日志服务的心跳，由业务端数据
        /// </summary>
        /// <param name="data"></param>
        public static void SetHeartbeat(IEnumerable<byte> data)
        {
            // ToList enumerates the sequence now into a new list, so later changes to the caller's
            // collection do not alter what the timer sends.
            heartbeatData = data.ToList();
        }

        /// <summary>
        /// 发送回复
        /// </summary>
        /// <param name="userId"></param>
        public static void Reply(int userId, byte code = PowerOperateCode.成功)
        {
            try
            {
                var tempList = new List<byte>();
                // Same frame as Write(int, byte), but it is sent with UdpService.Reply instead of
                // Write, and errors are dropped silently.
                tempList.AddRange(new byte[]{0x2A,0x23,code});
                tempList.AddRange(intToBytes(userId));
                tempList.AddRange(new byte[] { 0x23, 0x2A });
                UdpService.Instance.Reply(tempList);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the four bytes of value most significant first on any host; for example, 1 gives
        /// 00 00 00 01.
        /// </summary>
        public static IEnumerable<byte> intToBytes(int value)
        {
            if (!BitConverter.IsLittleEndian)
            {
                IEnumerable<byte> src = BitConverter.GetBytes(value);
                return src;
            }
            else
            {
                return BitConverter.GetBytes(value).Reverse();
            }
        }
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="code"></param>
        public static void Write(int id, byte code)
        {
            try
            {
                var tempList = new List<byte>();
                tempList.AddRange(new byte[]{0x2A,0x23,code });
                tempList.AddRange(intToBytes(id));
                tempList.AddRange(new byte[] { 0x23, 0x2A });
                // For id 1 and code c the frame is 2A 23 c 00 00 00 01 23 2A, nine bytes in all.
                Write(tempList);
            }
            catch
            {
            }
        }
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        public static void Write(IEnumerable<byte> data)
        {
            // Unlike the framed overload, this passes exceptions from the service on to the
            // caller.
            UdpService.Instance.Write(data);
        }
    }
}
