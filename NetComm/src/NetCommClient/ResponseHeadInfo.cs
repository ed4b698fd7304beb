/*
 * Holds one HTTP message's parsed parts as public fields, with no behavior of its own: start-line
 * and header values kept both as raw byte arrays and as strings, the encodings for header and
 * body, timestamps, and flags that describe the body and how it was served.
 */
using System;
using System.Text;

namespace NetCommClient
{
    class ResponseHeadInfo
    {
        public RequestMethod ResponseType;
        public int ContentLength = 0;
        public DateTime CreateTime;
        public Encoding RequestEncoding = Encoding.UTF8;
        public Encoding ResponseEncoding = Encoding.UTF8;

        public string HeaderText;
        /// <summary>
        /// Byte-array fields start as empty arrays rather than null, so their Length can be read
        /// before anything is assigned. String fields other than FileName start as null, and
        /// FileName starts as an empty string.
        /// </summary>
        public byte[] HeaderBytes = new byte[0];
        public string Host;
        public byte[] HostBytes = new byte[0];
        public byte[] PathBytes = new byte[0];
        public byte[] QueryBytes = new byte[0];
        public bool HasQuery = false;
        public byte[] MethodBytes = new byte[0];
        public byte[] VersionBytes = new byte[0];
        public byte[] StatusBytes = new byte[0];
        /// <summary>
        /// ReceiveTime and LastAccessTime take the clock value when the object is built. CreateTime
        /// and LastModified stay at DateTime.MinValue until something assigns them.
        /// </summary>
        public DateTime ReceiveTime = DateTime.Now;
        public byte[] ContentTypeBytes = new byte[0];
        public string CookieId;
        public byte[] CookieBytes = new byte[0];
        public byte[] ContentLengthBytes = new byte[0];
        public byte[] LocationBytes = new byte[0];
        public string FilePath;
        public int StatusCode = 0;
        public DateTime LastModified;
        public Encoding HeaderEncoding = Encoding.UTF8;
        public Encoding BodyEncoding = Encoding.UTF8;
        public byte[] BodyBytes = new byte[0];
        public byte[] ServerBytes = new byte[0];
        public string ContentType;
        public byte[] EncodingBytes = new byte[0];
        public bool IsSpeedUpHost = false;
        public byte[] ChunkBytes = new byte[0];
        public string Location;
        public byte[] DateBytes = new byte[0];
        public byte[] ConnectionBytes = new byte[0];
        public DateTime LastAccessTime = DateTime.Now;
        public byte[] RawBytes = new byte[0];
        public byte[] TransferEncodingBytes = new byte[0];
        public byte[] ContentEncodingBytes = new byte[0];
        public byte[] CacheControlBytes = new byte[0];
        public byte[] ExtraBytes = new byte[0];
        /// <summary>
        /// The body and state flags all start false, and StatusCode starts at zero.
        /// </summary>
        public bool IsChunked = false;
        public bool IsGzip = false;
        public bool IsKeepAlive = false;
        public bool IsHtml = false;
        public bool IsDeflate = false;
        public bool IsComplete = false;
        
        public bool IsRedirect = false;
        public string FileName = "";
        public bool IsReplaced = false;
        public bool IsErrorPage = false;
        public bool IsFile = false;
        public bool IsCached = false;
    }
}
