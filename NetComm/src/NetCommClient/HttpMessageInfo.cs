/*
 * Holds one HTTP exchange, request fields first and then response fields, and has no logic of its
 * own. Many headers are kept twice: as raw bytes and as a string or number. The byte-array fields
 * start as empty arrays, not null, while the string fields start as null, numbers as 0, flags as
 * false and dates as DateTime.MinValue. responseEncoding starts as UTF-8 with isEncodingKnown
 * false.
 */
using System;
using System.Text;

namespace NetCommClient
{
    /// <summary>
    /// HttpCacheProcessor解析出的请求与响应
    /// </summary>
    public class HttpMessageInfo
    {
        //--------------------请求
        public byte[] requestHeaderBytes = new byte[0];
        public byte[] requestBodyBytes = new byte[0];
        /// <summary>
        /// Starts as GET, the first value of RequestMethod, until something assigns it.
        /// </summary>
        public RequestMethod requestMethod;
        public byte[] folderPathBytes = new byte[0];
        public byte[] pathAndQueryBytes = new byte[0];
        public string folderPath;
        public string pathAndQuery;
        public string fileExtension;
        public bool acceptsGzip;
        public DateTime ifModifiedSince;
        public byte[] ifNoneMatchBytes = new byte[0];
        public byte[] requestContentLengthBytes = new byte[0];
        public int requestContentLength;
        public byte[] hostBytes = new byte[0];
        public string host;
        public byte[] cookieBytes = new byte[0];
        public string cookie;
        //--------------------响应
        public byte[] responseHeaderBytes = new byte[0];
        public byte[] responseBodyBytes = new byte[0];
        public byte[] statusCodeBytes = new byte[0];
        public bool isOk;
        public bool isNotModified;
        public bool isNotFound;
        public bool isGzip;
        public DateTime lastModified;
        public byte[] eTagBytes = new byte[0];
        public byte[] responseContentLengthBytes = new byte[0];
        public int responseContentLength;
        public byte[] setCookieBytes = new byte[0];
        public string setCookie;
        public bool isChunked;
        public bool hasContentDisposition;
        public byte[] contentTypeBytes = new byte[0];
        public bool isHtml;
        public bool isCss;
        public Encoding responseEncoding = Encoding.UTF8;
        public bool isEncodingKnown;
        public bool hasChunkedBody;
    }
}
