using NetComm.MyTheadPools;
using System;

using System.Net;
using System.Net.Sockets;


namespace NetComm.Nat123Visitor
{
    public class DotaConnector
    {


        UdpClient udpClient1 = new UdpClient();
        UdpClient udpClient2 = new UdpClient();

        public String serverIP = "";
        /// <summary>
        /// Only the address is kept here, and the sockets are made later on the pool thread, so
        /// mySocket1 and mySocket2 stay null until that thread has run.
        /// </summary>
        public void StartDotaConnector(String ip, int port)
        {
            this.serverIP = ip;

           
            ST<MyThreadPool>.Obj.QueueUserWorkItem2Thead(StartDotaConnectorThread);
        }


        /// <summary>
        /// One 1 MiB buffer per receive loop; each callback copies the received bytes out before it
        /// starts the next receive, so a new datagram cannot overwrite data still being sent.
        /// </summary>
        byte[] bytesBuffer = new byte[1024 * 1024];
        byte[] bytesBuffer2 = new byte[1024 * 1024];


       public Socket mySocket1, mySocket2;
        IPEndPoint localEndPoint, localEndPoint2;
        EndPoint remoteEndPoint1, remoteEndPoint2;
        /// <summary>
        /// Static and post-incremented at each bind, so connectors started one after another in the
        /// process get consecutive local ports: the first binds 6119 and 5119, the second 6120 and
        /// 5120.
        /// </summary>
        static int port1 = 6119;
        static int port2 = 5119;

        EndPoint dotaPoint;
        EndPoint targetPoint;
        public void StartDotaConnectorThread()
        {
            try
            {
                dotaPoint = new IPEndPoint(IPAddress.Parse(serverIP), 56112);
                targetPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 6112);
                byte[] heartData1 = UitilityFrameX.Tools.ByteDataConverter.Instance.Hex2Byte("F72F1000505833571500000000000000", 0);
                byte[] heartData2 = UitilityFrameX.Tools.ByteDataConverter.Instance.Hex2Byte("F7321000000000000100000000000000", 0);

                IPAddress ipAddress = IPAddress.Parse(serverIP);
                {
                    mySocket1 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    mySocket1.ReceiveBufferSize = 1024 * 1024 * 100;
                    mySocket1.SendBufferSize = 1024 * 1024 * 100;
                    this.localEndPoint = new IPEndPoint(ipAddress, port1++);


                    mySocket1.Bind(this.localEndPoint);
                    // BeginReceiveFrom needs an endpoint of the right address family to start
                    // with; EndReceiveFrom then overwrites remoteEndPoint1 with the sender of each
                    // datagram.
                    this.remoteEndPoint1 = this.localEndPoint;
                    BeginRecieve1();
                }
                {
                    IPAddress ipAddress2 = IPAddress.Parse(serverIP);
                    mySocket2 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    mySocket2.ReceiveBufferSize = 1024 * 1024 * 100;
                    mySocket2.SendBufferSize = 1024 * 1024 * 100;
                    this.localEndPoint2 = new IPEndPoint(ipAddress2, port2++);


                    mySocket2.Bind(this.localEndPoint2);
                    this.remoteEndPoint2 = this.localEndPoint2;
                    BeginRecieve2();
                }



                // The loop never ends on its own; an exception from a send is logged in the catch
                // below and the thread returns without a restart, while the receive loops keep
                // running.
                while (true)
                {
                    Java.Lang.Thread.Sleep(5000);
                    mySocket2.SendTo(heartData2, targetPoint);
                }




            }
            catch (System.Exception e)
            {
                Loger.e("StartDotaConnectorThread dota处理代码出错", e);

                Java.Lang.Thread.Sleep(500);

            }

        }







        void BeginRecieve1()
        {
            try
            {
                mySocket1.BeginReceiveFrom(bytesBuffer, 0, this.bytesBuffer.Length, SocketFlags.None, ref remoteEndPoint1, CallBack1, this);
            }
            catch (System.Exception e)
            {
                Loger.e("BeginRecieve1 dota处理代码出错", e);
                // A closed socket throws on every try, so it is not tried again.
                if (e is ObjectDisposedException) return;

                Java.Lang.Thread.Sleep(500);
                BeginRecieve1();
            }

        }
        void CallBack1(IAsyncResult ar)
        {


            try
            {
                // The sender recorded here does not decide where the data goes: everything
                // received on mySocket1 is sent to targetPoint.
                int bytesRead = mySocket1.EndReceiveFrom(ar, ref remoteEndPoint1);
                // Sends exactly the bytesRead bytes received, not the whole 1 MiB buffer.
                byte[] actural = new byte[bytesRead];
                Array.Copy(bytesBuffer, actural, bytesRead);
                mySocket2.SendTo(actural, targetPoint);
                BeginRecieve1();

            }
            catch (System.Exception e)
            {
                Loger.e("CallBack1 dota处理代码出错", e);

                // A failed copy or send is logged and receiving resumes after 500 ms; if the
                // socket has been disposed, the check in BeginRecieve1 ends the loop.
                Java.Lang.Thread.Sleep(500);
                BeginRecieve1();
            }


        }
        void BeginRecieve2()
        {
            try
            {
                mySocket2.BeginReceiveFrom(bytesBuffer2, 0, this.bytesBuffer2.Length, SocketFlags.None, ref remoteEndPoint2, CallBack2, this);
            }
            catch (System.Exception e)
            {
                Loger.e("BeginRecieve2 dota处理代码出错", e);
                // A closed socket throws on every try, so it is not tried again.
                if (e is ObjectDisposedException) return;

                Java.Lang.Thread.Sleep(500);
                BeginRecieve2();
            }

        }
        /// <summary>
        /// Mirror of CallBack1: datagrams received on mySocket2 are sent through mySocket1 to
        /// dotaPoint, so the far host sees them come from mySocket1's port.
        /// </summary>
        void CallBack2(IAsyncResult ar)
        {

            try
            {
                int bytesRead = mySocket2.EndReceiveFrom(ar, ref remoteEndPoint2);
                byte[] actural = new byte[bytesRead];
                Array.Copy(bytesBuffer2, actural, bytesRead);
                mySocket1.SendTo(actural, dotaPoint);
                BeginRecieve2();

            }
            catch (System.Exception e)
            {
                Loger.e("CallBack2 dota处理代码出错", e);

                Java.Lang.Thread.Sleep(500);

                BeginRecieve2();
            }
        }

    }
}
