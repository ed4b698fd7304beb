/*
 * Holds the settings of one visitor entry, plus a wrapper adding transfer state around it.
 * Nat123VisitorEty is serializable so Nat123VisitorConfig can save it, and visitServer is excluded
 * from that.
 */
using NetComm.PureTcp;
using System;

namespace NetComm.Nat123Visitor
{
    [Serializable]
    public class Nat123VisitorEty
    {
        /// <summary>
        /// 用于主传参使用
        /// </summary>
        public string cnameServer = "";
        public string cnameServerPort = "";
        public string dnsIP = "";
        public string natIP = "";
        public string realIP = "";
        public string sitePort = "";
        public string site = "";
        public string port = "";
        public string siteIp = "";
        public string inIp = "";
        public string uid = "";
        public bool isCanLanVisit = false;

        /// <summary>
        /// 是否代理优先
        /// </summary>
        public bool proxyFirst = false;

        [NonSerialized]
        public Nat123VisitorServer visitServer = new Nat123VisitorServer();

        public string hexId = "";
        public string useName = "";
    }
    /// <summary>
    /// Wraps one Nat123VisitorEty with a UDP flag, a peer address, received bytes, a guid string
    /// and a send counter; it is not marked serializable.
    /// </summary>
    public class Nat123VisitorEty4p2p
    {
        public Nat123VisitorEty baseEty;
        public bool isUdp = false;

        public IpPort ipPort;
        public byte[] byteRecieve;
        public Nat123VisitorSrcUser srcUser;
        public String guid;
        public int packetIndexSend;
    }
}
