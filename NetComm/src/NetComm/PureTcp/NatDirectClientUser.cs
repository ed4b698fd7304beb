/*
 * Relays bytes between a connection this object opens to toIpPort (the "To" side) and an optional
 * client handed in by the caller (the "From" side). SendByte writes to the To stream and connects
 * first when there is no stream or the object is stopped, and reconnects once after a failed
 * write. AutoInitAndConnectTo swaps in the new client and stream and starts a RevieveThead loop on
 * that stream. The loop copies each chunk it reads and passes it to sendByteFrom when
 * toIpPort.isMain parses as true; by default that is SendByteFrom, which writes to the From
 * stream. When the current To connection ends, StopCommunicate closes it and sets isStop, so the
 * next SendByte reconnects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NetComm.Biz;
using NetComm.MyTheadPools;

namespace NetComm.PureTcp
{
    public class NatDirectClientUser
    {
        #region 属性

        /// <summary>
        /// Refreshed on every non-empty read in RevieveThead.
        /// </summary>
        public DateTime lastCommTime = DateTime.Now;

        public string userName;

        public string userId;

        public string devNum = "013570444059"; 

        #endregion

        #region 变量
        /// <summary>
        /// Incremented after each successful write in SendByte and SendByteFrom, but not after the
        /// resend in SendByte's catch block.
        /// </summary>
        public int sendSN = 0;

        public int recieveSN = 0;

        private TcpClient tcpClientTo;

        private TcpClient tcpClientFrom;

        private NetworkStream streamTo;

        private NetworkStream streamFrom;

        /// <summary>
        /// Raised by StopCommunicate only when toIpPort.isMain parses as true.
        /// </summary>
        public Action stopCommunicateEvent;

        /// <summary>
        /// Makes a call to AutoInitAndConnectTo return at once while another call is still
        /// connecting; the finally block resets it even when the connect throws.
        /// </summary>
        private bool isConnecting = false;
        private object objLockAutoInit = new object();
        /// <summary>
        /// Set by StopCommunicate and cleared by a successful connect; SendByte treats true the
        /// same as a missing stream and reconnects before writing.
        /// </summary>
        public bool isStop = false;

        private IpPort toIpPort;
        /// <summary>
        /// Receives every chunk read from the To side; defaults to SendByteFrom.
        /// </summary>
        Action<byte[], string> sendByteFrom; 
        #endregion
        public NatDirectClientUser()
        { }
        /// <summary>
        /// The From stream is taken once, here. With isAutoInit true the connect runs on the
        /// constructing thread, so resolve, parse or connect errors propagate out of the
        /// constructor.
        /// </summary>
        public NatDirectClientUser(IpPort toIpPort, Action stopCommunicateEvent, TcpClient tcpClientFrom = null, Action<byte[], string> sendByteFrom = null, bool isAutoInit = false)
        {
            this.toIpPort = toIpPort;
            this.tcpClientFrom = tcpClientFrom; 
            if (tcpClientFrom != null)
            {
                streamFrom = tcpClientFrom.GetStream();
            }
            this.stopCommunicateEvent = stopCommunicateEvent;
            if (sendByteFrom == null)
                this.sendByteFrom = SendByteFrom;
            else
                this.sendByteFrom = sendByteFrom;
            if (isAutoInit)
            {
                AutoInitAndConnectTo(toIpPort);
            }
        }

        /// <summary>
        /// Resolve, port parsing and Connect all run synchronously, and their exceptions reach the
        /// caller after the finally block. A non-numeric port makes int.Parse throw
        /// FormatException.
        /// </summary>
        private void AutoInitAndConnectTo(IpPort toIpPort)
        {
            // When it returns here, the caller sees whatever streamTo currently holds, which may
            // be null or the old stream.
            if (isConnecting == true)//说明已开启好重连线程
                return;
            lock (objLockAutoInit)
            {
                isConnecting = true;
            }
            try
            {
                TcpClient tcpTemp = new TcpClient();
                // The resolved value is written back into toIpPort.ip, so later reconnects parse
                // that string directly.
                toIpPort.ip = ST<TcpFunctionHelper>.Obj.GetIPByHostName(toIpPort.ip, false);
                tcpTemp.Connect(IPAddress.Parse(toIpPort.ip), int.Parse(toIpPort.port));
                NetworkStream streamTemp = tcpTemp.GetStream();

                // The new client and stream are only published once Connect and GetStream have
                // both succeeded; the connection they replace is closed then.
                TcpClient tcpOld = tcpClientTo;
                tcpClientTo = tcpTemp;
                streamTo = streamTemp;
                isStop = false;
                if (tcpOld != null)
                    tcpOld.Close();
                // Each successful connect starts its own receive loop on its own stream, which
                // calls StopCommunicate when the connection ends while it is still the current one.
                ST<MyThreadPool>.Obj.QueueUserWorkItem(o => RevieveThead(streamTemp));
                // From here on, devNum holds the new To client's address info and is used as the
                // log tag.
                devNum = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tcpClientTo);
                Loger.d(devNum, "NatFrom与内网服务器建立了连接");
            }
            finally
            {
                lock (objLockAutoInit)
                {
                    isConnecting = false;
                }
            }
        }
        /// <summary>
        /// The close runs once per stop cycle. The event check runs on every call, so repeated
        /// calls for a main entry raise stopCommunicateEvent again.
        /// </summary>
        public void StopCommunicate()
        {
            if (!isStop)
            {
                isStop = true;
                try
                {
                    Loger.d(devNum, "Nat关闭通讯");
                    if (streamTo != null)
                        streamTo.Close();
                    if (tcpClientTo != null)
                        tcpClientTo.Close();
                }
                catch(Exception ex)
                {
                    Loger.e("Nat关闭通讯发生异常",ex );
                }
            }
            try
            {
                // bool.Parse throws on anything other than "true" or "false" (case-insensitive);
                // that exception is caught and logged below.
                if (stopCommunicateEvent != null && bool.Parse(toIpPort.isMain))
                    stopCommunicateEvent();
            }
            catch (Exception ex)
            {
                Loger.e("Nat关闭通讯stopCommunicateEvent发生异常", ex);
            }
        }
        /// <summary>
        /// Reads up to 1024 bytes per call into a reused buffer, so each chunk is copied to an
        /// exact-length array before forwarding; a 300-byte read yields a 300-byte array. The loop
        /// ends on a zero-byte read, which means the peer closed the connection, or on any
        /// exception.
        /// </summary>
        public void RevieveThead(object o)
        {
            NetworkStream stream = (NetworkStream)o;
            byte[] recievedBytes = new byte[1024];
            int count;
            while (true)
            {
                try
                {
                    count = stream.Read(recievedBytes, 0, 1024);
                    if (count == 0)
                    {
                        Loger.d(devNum, "Nat接收到零字节数据，连接断开");
                        break;
                    }
                    lastCommTime = DateTime.Now;
                    byte[] newBytes = new byte[count];
                    Array.Copy(recievedBytes, newBytes, count); ;
                    if (sendByteFrom != null)
                    {
                        // For non-main entries, received data is read and dropped.
                        if (bool.Parse(toIpPort.isMain))
                            sendByteFrom(newBytes, "NatFrom转发数据到发起者");
                    }
                    else
                    {
                        Loger.d("Nat外网未赋值");
                    }
                }
                catch (Exception ex)
                {
                    // Both branches end the loop; the stack-trace text only decides whether the
                    // exception is logged as a debug message or an error.
                    if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Read(Byte[] buffer, Int32 offset, Int32 size)"))
                    {
                        Loger.d(devNum, "读连接被强行断开");
                    }
                    else
                    {
                        Loger.e("NatFrom接收数据出错,连接断开", ex);
                    }
                    break;
                }
            }
           
            if (stream == streamTo)
                StopCommunicate();
            Loger.d(devNum, "NatTo连接关闭");
        }

        /// <summary>
        /// Returns false when the pre-write connect leaves no stream, when a write fails after a
        /// connect was already attempted, or when the reconnect-and-resend throws; otherwise it
        /// returns true.
        /// </summary>
        public bool SendByte(byte[] bytes, string dataType = "")
        {

            bool isTry = false;
            try
            {
                if (streamTo == null || isStop)
                {
                    // If this connect throws, isTry stays false, so the catch block tries
                    // connecting once more before giving up.
                    AutoInitAndConnectTo(toIpPort);
                    isTry = true;
                }
                if (streamTo != null)
                {
                    streamTo.Write(bytes, 0, bytes.Length);
                    sendSN++;
                    Loger.d(devNum, dataType);
                }
                else
                {
                    Loger.d("因正在连接,所以停止发送此数据");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A connect was already made in this call, so the write failure is final and there
                // is no second attempt.
                if (isTry)
                {
                    Loger.e("NatTo发送数据出错", ex);
                    return false;
                }
                Loger.e("NatTo发送数据出错,偿试重连再发", ex);
                try
                {
                    AutoInitAndConnectTo(toIpPort);
                    if (streamTo != null)
                    {
                        streamTo.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex2)
                {
                    Loger.e("NatTo重连再发出错", ex2);
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Does nothing when no From client was supplied. Write errors are logged and swallowed, so
        /// a dead From side does not end the To receive loop that calls this.
        /// </summary>
        public void SendByteFrom(byte[] bytes, string dataType = "")
        {
            try
            {
                 
               if(streamFrom ==null)
               {
                   return;
               }
               string info = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tcpClientFrom);
               streamFrom.Write(bytes, 0, bytes.Length);
               sendSN++;
               Loger.d(info , dataType);
               
            }
            catch (Exception ex)
            {
                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Write(Byte[] buffer, Int32 offset, Int32 size)"))
                {
                    Loger.d(devNum,"写连接被强行断开");
                }
                else
                {
                    Loger.e("NatFrom发送数据出错", ex);
                }
               
            }
        }

      
    }
}
