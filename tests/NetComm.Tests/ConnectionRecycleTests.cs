/*
 * Checks that ConnectionRecycleHelper.ProccessRecycleRecive cuts the configured heart marker only
 * when it ends the received bytes. The method takes a live connection, so a loopback listener and
 * client supply a real connected pair. A cut marker gives true and the shortened array through the
 * ref argument. A marker with other bytes after it gives false and leaves the caller's array
 * untouched.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetComm.PureTcp;
using Xunit;

namespace NetComm.Tests
{
    public class ConnectionRecycleTests : TestBase
    {
        [Fact]
        public void TrailingHeartMarkerIsCutAndAnythingElseIsLeftAlone()
        {
            // Port 0 lets the system pick a free port, and the client reads it back from
            // LocalEndpoint once Start has run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using var server = listener.AcceptTcpClient();

                var heart = ST<PureConfig>.Obj.heartArray;
                var payload = new byte[] { 1, 2, 3 };
                var h = ST<ConnectionRecycleHelper>.Obj;

                var data = payload.Concat(heart).ToArray();
                Assert.True(h.ProccessRecycleRecive(ref data, client));
                Assert.Equal(payload, data);

                // Clone means the array handed by ref is not the configuration's own heartArray,
                // so a shortened result cannot replace or alter it.
                data = (byte[])heart.Clone();
                Assert.True(h.ProccessRecycleRecive(ref data, server));
                Assert.Empty(data);

                var mid = heart.Concat(payload).ToArray();
                data = mid;
                Assert.False(h.ProccessRecycleRecive(ref data, client));
                // Assert.Same proves the ref argument was not reassigned at all when nothing is
                // cut, not just that the contents match.
                Assert.Same(mid, data);
                Assert.Equal(heart.Concat(payload), data);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
