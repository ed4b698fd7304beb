/*
 * Groups a socket and its configuration with a 1 MiB buffer; EndPoint starts as any-address port
 * 0, ready to pass by ref to receive calls.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetComm.Nat123Visitor;

namespace NetComm.PureTcp
{
    public class SocketBuffer
    {
        public Socket mySocket;
        public ConfigItem configItem;
        public Nat123VisitorEty visitorEty;
        public byte[] buffer = new byte[1024 * 1024];
        public EndPoint EndPoint = new IPEndPoint(IPAddress.Any, 0);
    }
}
