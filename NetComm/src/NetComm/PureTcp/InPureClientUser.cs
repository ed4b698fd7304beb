/*
 * Joins one connection to the internal server with its outer tunnel connection pcu. RevieveThead
 * reads the internal server in 1024-byte chunks and hands each chunk to SendToServer, which
 * forwards it through pcu, tagged with ouid when pcu is reused. SendByte writes tunnel data to the
 * internal server. For a mapping whose outport is "80", both directions pass through a
 * SpeedUpCacheHandler that may hold data back. StopCommunicate closes the internal side once, then
 * either ends this session on a reused pcu or stops pcu itself.
 */
using System;
using System.Net.Sockets;
using NetComm.Biz;
using NetCommClient;

namespace NetComm.PureTcp
{
    /// <summary>
    /// 转发连接的内网一端：SendByte写给内网服务器，内网服务器返回的数据经外网连接PureClientUser发回
    /// </summary>
    public class InPureClientUser
    {
        public PureClientConnector cc;
        public PureClientUser pcu;
        public ConfigItem configItem = null;
        public string devNum;
        /// <summary>
        /// 复用连接中的会话号
        /// </summary>
        public string ouid = "";
        public bool isStop = false;
        /// <summary>
        /// 关闭时是否通知外网连接
        /// </summary>
        public bool needSendStop = true;
        /// <summary>
        /// 因连接回收而关闭，不关闭外网连接
        /// </summary>
        public bool isCloseFalg = false;
        /// <summary>
        /// 加速返回了重定向，发送后关闭内网连接
        /// </summary>
        public bool isChange80WebServerStop = false;
        public DateTime lastCommTime = DateTime.Now;

        private TcpClient tcpClient;
        private NetworkStream stream;
        private SpeedUpCacheHandler speedUpHandler;

        public InPureClientUser(PureClientConnector cc, NetworkStream ns, TcpClient tcpClient, string devNum, PureClientUser pcu)
        {
            this.cc = cc;
            this.stream = ns;
            this.tcpClient = tcpClient;
            this.devNum = devNum;
            this.pcu = pcu;
        }

        /// <summary>
        /// 80端口的映射由加速处理器处理
        /// </summary>
        private SpeedUpCacheHandler GetSpeedUpHandler()
        {
            // The handler is created on first use, and only once configItem is set with outport
            // "80"; until then both directions skip it.
            if (speedUpHandler == null && configItem != null && configItem.outport == "80")
            {
                speedUpHandler = new SpeedUpCacheHandler();
            }
            return speedUpHandler;
        }

        public void RevieveThead(object o)
        {
            byte[] buffer = new byte[1024];
            int count;
            while (!isStop)
            {
                try
                {
                    // A read of zero bytes means the internal server closed its side.
                    if ((count = stream.Read(buffer, 0, 1024)) == 0)
                    {
                        Loger.d(devNum, "内网服务器接收到零字节数据，连接断开");
                        break;
                    }
                    lastCommTime = DateTime.Now;
                    // The data is copied to an array of the exact size because buffer is reused on
                    // the next read.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    SpeedUpCacheHandler handler = GetSpeedUpHandler();
                    if (handler != null && handler.CacheSaveBytes(ref data))
                    {
                        continue;//数据已缓存，等待完整
                    }
                    SendToServer(data);
                    if (isChange80WebServerStop)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors that occur after isStop is set come from this side closing the
                    // stream, so they are not logged.
                    if (!isStop)
                    {
                        Loger.e("内网服务器接收数据出错,连接断开", ex);
                    }
                    break;
                }
            }
            // When the loop ends on its own, data still cached by the speed-up handler is sent
            // before closing. If StopCommunicate has already run, that data is dropped.
            if (speedUpHandler != null && !isStop)
            {
                SendToServer(speedUpHandler.CacheEnd());
            }
            StopCommunicate();
        }

        internal void SendToServer(byte[] data)
        {
            // Null or empty data is skipped, so an empty CacheEnd result sends nothing. The ouid
            // tag lets a reused pcu tell its sessions apart.
            if (data != null && data.Length > 0)
            {
                pcu.SendByte(data, "内网服务器数据转发到外网", pcu.isReuse ? ouid : "");
            }
        }

        public void SendByte(byte[] bytes, string dataType = "")
        {
            try
            {
                lastCommTime = DateTime.Now;
                SpeedUpCacheHandler handler = GetSpeedUpHandler();
                // CacheStart receives bytes by ref and can replace them before they are written.
                if (handler != null && handler.CacheStart(configItem, ref bytes, this))
                {
                    return;//请求未完整，等待后续数据
                }
                stream.Write(bytes, 0, bytes.Length);
                Loger.d(devNum, dataType);
            }
            catch (Exception ex)
            {
                Loger.e("发送数据到内网服务器出错", ex);
                StopCommunicate();
            }
        }

        public void StopCommunicate()
        {
            // Repeat calls, from the reader thread or after a failed SendByte, return here.
            if (isStop)
            {
                return;
            }
            isStop = true;
            try
            {
                Loger.d(devNum, "关闭内网连接");
                stream.Close();
                tcpClient.Close();
            }
            catch (Exception ex)
            {
                Loger.e("关闭内网连接出错", ex);
            }
            // On a reused pcu only this session ends, through RemoveOutUser with ouid and
            // needSendStop. Otherwise pcu is stopped too, unless needSendStop is false or the
            // close came from connection recycling (isCloseFalg).
            if (pcu.isReuse)
            {
                pcu.RemoveOutUser(ouid, needSendStop);
            }
            else if (needSendStop && !isCloseFalg)
            {
                pcu.StopCommunicate();
            }
        }
    }
}
