using System;
using System.Text;

namespace NetCommClient
{
    /// <summary>
    /// HttpCacheProcessor解析出的请求与响应（字段按其用法）
    /// </summary>
    public class HttpMessageInfo
    {
        //--------------------请求
        public byte[] NOdTH6x6x = new byte[0];
        public byte[] WU7yFuuXo = new byte[0];
        public RequestMethod dh;
        public byte[] di = new byte[0];
        public byte[] cIIYCRPLk = new byte[0];
        public string SspUX8ho4;
        public string rG78KOGEo;
        public string BECWD4UYV;
        public bool EvrnMJrJQ;
        public DateTime xBT7bZQav;
        public byte[] dk = new byte[0];
        public byte[] dj = new byte[0];
        public int TFRahPYn0;
        public byte[] JqyRcYTHJ = new byte[0];
        public string dl;
        public byte[] dm = new byte[0];
        public string ygoGwhUax;
        //--------------------响应
        public byte[] NPAsEnn0Q = new byte[0];
        public byte[] xd4wrMJ58 = new byte[0];
        public byte[] XSE6q6SIs = new byte[0];
        public bool ds;
        public bool TGNmxMkyP;
        public bool dt;
        public bool AaIha5rI3;
        public DateTime dr;
        public byte[] NPnHa5wAu = new byte[0];
        public byte[] L9P9DtsrM = new byte[0];
        public int P6kLcUrmJ;
        public byte[] O0YPNVAQR = new byte[0];
        public string S39A24igI;
        public bool D3qxFTgXA;
        public bool AImckNnH9;
        public byte[] dp = new byte[0];
        public bool ECwoWcUod;
        public bool XW8Kn1Fym;
        public Encoding F5kNvtNsv = Encoding.UTF8;
        public bool kqcf6SMvi;
        public bool du;
    }
}
