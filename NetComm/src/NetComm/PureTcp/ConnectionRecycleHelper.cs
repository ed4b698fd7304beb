/*
 * Looks for PureConfig.heartArray at the end of data received from the tunnel server. If it is
 * there, those trailing bytes are cut off through the ref parameter (data made only of the marker
 * becomes empty), the endpoint is logged and true is returned; otherwise data is left unchanged.
 */
using System;
using System.Net.Sockets;
using NetComm.Biz;
using NetComm.ByteLib;

namespace NetComm.PureTcp
{
    /// <summary>
    /// 连接回收：服务端数据以心跳包字节结尾，表示把用过的连接交回空闲连接池
    /// </summary>
    public class ConnectionRecycleHelper
    {
        /// <summary>
        /// 收到回收标记返回true，并从数据中去掉标记
        /// </summary>
        public bool ProccessRecycleRecive(ref byte[] data, TcpClient tcpClient)
        {
            byte[] heart = ST<PureConfig>.Obj.heartArray;
            if (!ByteHelper.Instance.EndsWith(data, heart))
            {
                return false;
            }
            data = ByteHelper.Instance.Remove(data, data.Length - heart.Length);
            Loger.d(ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tcpClient), "收到连接回收标记");
            return true;
        }
    }
}
