/*
 * Downloads the resource at a URL with WebRequest and returns the whole response body as a string.
 * The body is always decoded as GB2312, whatever charset the server declares, so pages in other
 * encodings come back garbled. Any failure, from a bad URL to a network or HTTP error, is logged
 * and turns into an empty string.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
namespace Melmeza.UitilityFrame.Tools
{
    public class NetHelper
    {
        /// <summary>
        /// 读其它网站内容
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public string GetWebPage(string URL) {
            try
            {
                WebRequest request = WebRequest.Create(URL);
                WebResponse response = request.GetResponse();
                Stream resStream = response.GetResponseStream();
                Encoding code = System.Text.Encoding.GetEncoding("gb2312");
                StreamReader sr = new StreamReader(resStream, code);
                string htmlstr = sr.ReadToEnd();
                return htmlstr;
            }      catch (Exception e1)
            {
                Loger.e("远程读取域名发生异常",e1);
                return "";
            } 
        }
    }
}
