/*
 * Keeps one shared pair of connected UDP sockets: one sends and receives on the main port, and a
 * second only sends to the reply port. StartService creates the sockets and starts a background
 * loop that blocks on Read and passes each datagram to Handler. Write and Reply go through the
 * current sockets and do nothing before StartService or after Close. Close sets a flag and clears
 * the socket field, so the loop stops after its current Read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Things.Power.Client
{
    public class UdpService
    {
        private UdpService()
        {

        }
        public static UdpService Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// 接收处理
        /// </summary>
        public Action<byte[]> Handler { get; set; }

        bool isClose;
        /// <summary>
        /// 启动服务
        /// </summary>
        public void StartService(string ip, int port, int replyPort)
        {
            // Each call builds new sockets and starts one more receive loop.
            udp = new Udp(ip, port, replyPort);
            Task.Factory.StartNew(() =>
            {
                Service();
            });
        }

        private void Service()
        {
            // A receive failure does not end the loop; only a cleared socket field or the close
            // flag does.
            do
            {
                try
                {
                    var data = udp.Read();

                    if (data != null)
                    {
                        Handler?.Invoke(data);
                    }
                }
                catch
                {
                    // Waiting here keeps a socket that fails on every call from spinning the loop
                    // at full speed.
                    Thread.Sleep(100);
                }


            } while (this.udp != null && isClose == false);
        }

        public void Write(IEnumerable<byte> data)
        {
            if (this.udp != null)
            {
                this.udp.Write(data);
            }
        }

        Udp udp;

        Thread thread;
        public void Close()
        {
            try
            {
                isClose = true;
                udp.Close();
                this.udp = null;
                thread.Abort();
            }
            catch
            {

            }
        }

        public void Reply(IEnumerable<byte> data)
        {
            if (this.udp != null)
            {
                this.udp.Reply(data);
            }
        }
        static UdpService instance = new UdpService();
    }


    public class Udp
    {
        UdpClient client;
        UdpClient replyClient;
        public Udp(string ip, int port, int replyPort)
        {
            // Port 0 lets the OS pick the local port. After Connect, Send needs no address and
            // Receive accepts only datagrams from that remote host and port.
            client = new UdpClient(0);
            client.Connect(ip, port);
            replyClient = new UdpClient(0);
            replyClient.Connect(ip, replyPort);
        }

        public void Close()
        {
            try
            {
                if (client != null)
                {
                    client.Close();
                }
                client = null;
            }
            catch
            {

            }
            try
            {
                if(replyClient!=null)
                {
                    replyClient.Close();
                }
                replyClient = null;
            }
            catch
            {

            }

        }

        public byte[] Read()
        {
            // Receive needs an endpoint by reference and overwrites it with the sender's address,
            // which is then dropped.
            var endpoint = new IPEndPoint(IPAddress.Any, 0);
            return client.Receive(ref endpoint);
        }


        public void Write(IEnumerable<byte> data)
        {
            // The lock keeps concurrent Write calls from interleaving. Reply sends without it.
            lock(client)
            {
                // Data is enumerated twice, once to copy it and once to count it.
                client.Send(data.ToArray(), data.Count());
            }
        }

        public void Reply(IEnumerable<byte> data)
        {
            // Unlike Write, this skips the send instead of failing when Close has already run.
            if(replyClient != null)
            {
                replyClient.Send(data.ToArray(), data.Count());
            }
        }

    }



    public class UdpClientWriteException:Exception
    {
        public UdpClientWriteException() : base() { }
    }
}
