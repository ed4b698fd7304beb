using System;
using System.Net;
using System.Net.Http;
using System.Text;
using NetComm.ByteLib;

namespace NetComm.WebServer
{
    /// <summary>
    /// 80端口连接与网页请求头的转换
    /// </summary>
    public class WebContentConvert
    {
        /// <summary>
        /// 把头部改为连接ip:80的CONNECT请求，返回本机访问http://ip:80时要用的代理，没有代理返回null
        /// </summary>
        public Uri RebuildHeader(ref string header, string ip)
        {
            header = string.Format("CONNECT {0}:80 HTTP/1.1\r\nHost: {0}:80\r\n", ip) + header;
            Uri target = new Uri(string.Format("http://{0}:80/", ip));
            IWebProxy proxy = HttpClient.DefaultProxy;
            if (proxy == null || proxy.IsBypassed(target))
            {
                return null;
            }
            Uri uri = proxy.GetProxy(target);
            // Null is returned when there is no default proxy, when the target bypasses it, or
            // when GetProxy returns the target itself, meaning no separate proxy applies.
            return uri == target ? null : uri;
        }

        /// <summary>
        /// 在请求头第一行后插入访问者的地址
        /// </summary>
        public void UpdateProxyIp(ref byte[] request, string remoteIp, bool isInsert, string tag, int port, string userName)
        {
            // The new line goes just before the first line break, right after the request line. A
            // request with no line break is left unchanged.
            int index = ByteHelper.Instance.IndexOf(request, StaticByteText.Instance.btsNewLine, 0);
            if (index < 0)
            {
                return;
            }
            byte[] line = Encoding.UTF8.GetBytes("\r\n" + Encoding.UTF8.GetString(StaticByteText.Instance.btsProxy) + ": " + remoteIp);
            request = ByteHelper.Instance.Insert(request, index, line);
        }
    }
}
