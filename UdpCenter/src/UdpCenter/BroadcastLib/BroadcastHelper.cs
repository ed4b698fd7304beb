/*
 * Relays UDP broadcasts on port 6112. StartListener binds to every IPv4 interface on that port,
 * receives datagrams in an endless loop, logs each one as ASCII and hex, and rebroadcasts the same
 * bytes through SendMsg. SendMsg opens a new socket for each send and stores that socket's local
 * port in lastSendPort. The listener compares the sender's port with that value, so its own
 * rebroadcast is not relayed again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace UdpCenter.BroadcastLib
{
    /// <summary>
    /// 广播帮助类
    /// </summary>
    public class BroadcastHelper
    {
        /// <summary>
        /// 上次发送广播所用的本地端口，监听时据此忽略自己发出的广播
        /// </summary>
        private int lastSendPort = -1;

        /// <summary>
        /// 异步启动监听
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartAsy()
        {
            //线程池中
            ST<NetComm.MyTheadPools.MyThreadPool>.Obj.QueueUserWorkItem2Thead(this.StartListener);
        }

        /// <summary>
        /// 监听
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartListener()
        {
            var udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 6112);
            udpSocket.Bind(ipep);
            Console.WriteLine("Ready to receive…");
            // One 1 MiB receive buffer is reused for every datagram, so each datagram is copied
            // out below before it is used.
            var rev_bytes = new byte[1024 * 1024];
            while (true)
            {
                // The endpoint is reset before each ReceiveFrom because the call overwrites it
                // with the sender's address.
                EndPoint point = ipep;

                int length = udpSocket.ReceiveFrom(rev_bytes, ref point);
                // Only the port is compared, not the address. For example, if the last send used
                // local port 50000, any datagram from source port 50000 on any host is skipped.
                if (((IPEndPoint)point).Port == lastSendPort)
                {
                    continue;//自己发出的广播，不再转发
                }
                // The copy is cut to the received length, so SendMsg rebroadcasts exactly the
                // bytes that arrived and not the rest of the large buffer.
                var rev_bytes1 = new byte[length];
                Array.Copy(rev_bytes, rev_bytes1, length);
                string rev = Encoding.ASCII.GetString(rev_bytes1, 0, length);
                string rev1 = UitilityFrameX.Tools.ByteDataConverter.Instance.Byte2Hex(rev_bytes1, 0);
                Console.WriteLine("received: {0} from: {1},{2},{3}", rev, point.ToString(),rev1,length);
                this.SendMsg(rev_bytes1);
            }
        }

        /// <summary>
        /// 发送广播
        /// </summary>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMsg(byte[] data)
        {
            var udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint broadcast = new IPEndPoint(IPAddress.Broadcast, 6112);
            // Null data is replaced with this machine's host name encoded as ASCII.
            if (data == null)
            {
                string hostname = Dns.GetHostName();
                data = Encoding.ASCII.GetBytes(hostname);
            }
            try
            {
                udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                udpSocket.SendTo(data, broadcast);
                // The port is read after SendTo, once the socket has been given a local port, and
                // the listener uses it to skip this echo.
                lastSendPort = ((IPEndPoint)udpSocket.LocalEndPoint).Port;
            }
            finally
            {
                // The socket is closed on every call, including when the send throws, so each
                // broadcast may go out from a different local port.
                udpSocket.Close();
            }
        }
    }
}
