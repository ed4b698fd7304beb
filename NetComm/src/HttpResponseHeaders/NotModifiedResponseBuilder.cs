/*
 * Builds a raw HTTP 304 Not Modified response as bytes by placing the caller's Last-Modified and
 * ETag values between fixed header fragments and adding the current time as the Date value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetComm.ByteLib;

namespace HttpResponseHeaders
{
    class NotModifiedResponseBuilder
    {
        public static NotModifiedResponseBuilder Default = ST<NotModifiedResponseBuilder>.Obj;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] 
        public byte[] BuildNotModifiedResponse(byte[] lastModified, byte[] eTag)
        {
            var statusLine = StaticByteText.Instance.GetByName("HTTP/1.1 304 Not Modified\r\nLast-Modified: ");
            var eTagHeader = StaticByteText.Instance.GetByName("\r\nAccept-Ranges: bytes\r\nETag: ");
            var serverHeader = StaticByteText.Instance.GetByName("\r\nServer: nat123-proxy/1.0\r\nX-Powered-By: nat123\r\nDate:");
            var dateText = DateTime.Now.ToHtmlDateTimeTry();
            var dateBytes = Encoding.UTF8.GetBytes(dateText);
            var terminator = StaticByteText.Instance.GetByName("\r\n\r\n");
            // Order matters because each fixed fragment ends with the header name whose value
            // comes next, and the last piece ends the header block; the caller's arrays go in
            // unchanged.
            var pieces = new List<byte[]>() { statusLine, lastModified, eTagHeader, eTag, serverHeader, dateBytes, terminator };
            var response = ByteHelper.Instance.Join(pieces);
            return response;
        }
    }
}
