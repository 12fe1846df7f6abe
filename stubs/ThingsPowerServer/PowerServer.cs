// Stand-in for the office back end, not the real server: it serves the HTTP API and the UDP
// command link that the client and the updater use, keeps its devices in memory, and does only
// what those two programs call. Start it with mono (see Program.cs and the README).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Things.Power.Server
{
    public class PowerServer
    {
        private readonly int httpPort, udpPort, shutdownWait;
        private readonly string user, password, folder;
        private readonly TimeSpan autoClose;
        private readonly TextWriter output;

        private readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private readonly Dictionary<int, IPEndPoint> endpoints = new Dictionary<int, IPEndPoint>();
        private readonly HashSet<int> overtime = new HashSet<int>();

        private HttpListener http;
        private UdpClient udp, replies;

        public PowerServer(int httpPort, int udpPort, string user, string password, int shutdownWait, TimeSpan autoClose, string folder, TextWriter output)
        {
            this.httpPort = httpPort;
            this.udpPort = udpPort;
            this.user = user;
            this.password = password;
            this.shutdownWait = shutdownWait;
            this.autoClose = autoClose;
            this.folder = folder;
            this.output = TextWriter.Synchronized(output);
        }

        public void Start()
        {
            udp = new UdpClient(udpPort);
            replies = new UdpClient(udpPort + 1);
            http = new HttpListener();
            http.Prefixes.Add("http://+:" + httpPort + "/");
            http.Start();
            Run(ServeHttp);
            Run(() => Listen(udp, OnLink));
            Run(() => Listen(replies, OnReply));
        }

        private static void Run(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }

        #region HTTP

        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = http.GetContext(); }
                catch (Exception) { continue; }
                try { Answer(context); }
                catch (Exception ex)
                {
                    output.WriteLine("{0} failed: {1}", context.Request.Url.AbsolutePath, ex.Message);
                    context.Response.StatusCode = 500;
                }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            object reply;
            Match match;
            if (path.EndsWith("/power/computer-bind"))
                reply = Bind(request);
            else if (path.EndsWith("/power/report-startuptime"))
                reply = Report("startup", (int)request["clientId"], body);
            else if (path.EndsWith("/power/report-shutdowntime"))
                reply = Report("shutdown", (int)request["id"], body);
            else if (path.EndsWith("/office/get/global"))
                reply = new { Code = 0, Data = new { ShutdownWaitTime = shutdownWait, AutoClose = new { Hour = autoClose.Hours, Minute = autoClose.Minutes } } };
            else if ((match = Regex.Match(path, @"/power/devices-client/(\d+)$")).Success)
            {
                lock (ids)
                    reply = new { Code = 0, Data = new { IsOvertime = overtime.Contains(int.Parse(match.Groups[1].Value)) } };
            }
            else if ((match = Regex.Match(path, @"/devicemanage/onebutton-device-client/(\d+)$")).Success)
            {
                var id = int.Parse(match.Groups[1].Value);
                Send(id, 3, shutdownWait);
                lock (ids)
                    overtime.Remove(id);
                reply = new { Code = 0 };
            }
            else if ((match = Regex.Match(path, @"/configs/(.+)$")).Success && File.Exists(Path.Combine(folder, match.Groups[1].Value)))
            {
                var file = File.ReadAllBytes(Path.Combine(folder, match.Groups[1].Value));
                context.Response.OutputStream.Write(file, 0, file.Length);
                return;
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json, 0, json.Length);
        }

        private object Bind(JObject request)
        {
            var userName = (string)request["userName"];
            if (userName != user || (string)request["password"] != password)
                return new { Code = 1, Message = "账号或密码错误" };
            var uuid = (string)request["uuid"];
            var name = (string)request["name"];
            int id;
            lock (ids)
            {
                if (!ids.TryGetValue(uuid, out id))
                    ids[uuid] = id = ids.Count + 1;
            }
            output.WriteLine("device {0} bound: {1}", id, uuid);
            return new { Code = 0, Data = new { Id = id, Name = string.IsNullOrEmpty(name) ? userName : name } };
        }

        private object Report(string kind, int id, string body)
        {
            lock (ids)
            {
                if (!ids.ContainsValue(id))
                    return new { Code = 1, Message = "设备不存在" };
            }
            output.WriteLine("{0} report from device {1}: {2}", kind, id, body);
            return new { Code = 0 };
        }

        #endregion

        #region UDP

        /// <summary>
        /// Frames 2A 23 code id 23 2A (1 register, 4 overtime) and heartbeats 25 24 02 id "ip:port$%".
        /// </summary>
        private void OnLink(byte[] data, IPEndPoint from)
        {
            var id = ReadInt32(data, 3);
            if (data[0] == 0x2A && data[1] == 0x23 && data[2] == 1)
            {
                lock (ids)
                    endpoints[id] = from;
                output.WriteLine("device {0} registered from {1}", id, from);
            }
            else if (data[0] == 0x2A && data[1] == 0x23 && data[2] == 4)
            {
                lock (ids)
                    overtime.Add(id);
                output.WriteLine("device {0} works overtime", id);
            }
            else if (data[0] == 0x25 && data[1] == 0x24 && data[2] == 2)
            {
                lock (ids)
                    endpoints[id] = from;
                var answer = data.Take(7).Concat(Encoding.UTF8.GetBytes(from + "$%")).ToArray();
                udp.Send(answer, answer.Length, from);
            }
        }

        private void OnReply(byte[] data, IPEndPoint from)
        {
            output.WriteLine("device {0} answered {1}", ReadInt32(data, 3), data[2]);
        }

        /// <summary>
        /// Hands each datagram of at least 7 bytes (header and id) to the handler.
        /// </summary>
        private void Listen(UdpClient client, Action<byte[], IPEndPoint> handle)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = client.Receive(ref from); }
                catch (Exception) { continue; }
                if (data.Length >= 7)
                    handle(data, from);
            }
        }

        /// <summary>
        /// A line typed on the console: "shutdown ID SECONDS", "overtime ID" or "query ID".
        /// </summary>
        public void Command(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 3 && words[0] == "shutdown")
                Send(int.Parse(words[1]), 3, int.Parse(words[2]));
            else if (words.Length == 2 && words[0] == "overtime")
                Send(int.Parse(words[1]), 4, null);
            else if (words.Length == 2 && words[0] == "query")
                Send(int.Parse(words[1]), 5, null);
            else
                output.WriteLine("commands: shutdown ID SECONDS | overtime ID | query ID");
        }

        private void Send(int id, byte code, int? seconds)
        {
            IPEndPoint to;
            lock (ids)
            {
                if (!endpoints.TryGetValue(id, out to))
                {
                    output.WriteLine("device {0} has not registered", id);
                    return;
                }
            }
            var frame = new List<byte> { 0x2A, 0x23, code };
            frame.AddRange(BigEndian(id));
            if (seconds.HasValue)
                frame.AddRange(BigEndian(seconds.Value));
            frame.AddRange(new byte[] { 0x23, 0x2A });
            udp.Send(frame.ToArray(), frame.Count, to);
        }

        private static IEnumerable<byte> BigEndian(int value)
        {
            return BitConverter.IsLittleEndian ? BitConverter.GetBytes(value).Reverse() : BitConverter.GetBytes(value);
        }

        private static int ReadInt32(byte[] data, int index)
        {
            return (data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
        }

        #endregion
    }
}
