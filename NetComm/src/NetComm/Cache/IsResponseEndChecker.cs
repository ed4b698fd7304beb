/*
 * Decides whether a buffered HTTP response has fully arrived. CheckByte first screens the status
 * line. If a Content-Length header sits inside the header block, it measures the body against that
 * length. Otherwise it walks chunked framing until the zero-size chunk. With isModify set, a
 * complete multi-chunk body is merged into one chunk and handed back through the ref array.
 */
using NetComm.ByteLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NetComm.Cache
{
    public class IsResponseEndChecker
    {

        /// <summary>
        /// chunked模式计算内容长度
        /// Content - Length,  Transfer - Encoding
        /// </summary>
        /// <returns>true:包读取终结 else</returns>
        public bool CheckByte(ref byte[] bytes, bool isModify, ref bool isMustLengthEqual, bool isErrorPage = false)
        {
            // Only the Content-Length branch can clear this flag, so the chunked and early-exit
            // paths report true.
            isMustLengthEqual = true;
            bool result = false;

            try
            {

                // Any status other than 200 OK or 301 in HTTP/1.0 or 1.1 counts as finished at
                // once. With isErrorPage set, the length checks below run and decide the result
                // afresh.
                if (!ByteHelper.Instance.IsStartWith(bytes, StaticByteText.Instance.GetByName("HTTP/1.1 200 OK")) &&
                    !ByteHelper.Instance.IsStartWith(bytes, StaticByteText.Instance.GetByName("HTTP/1.0 200 OK")) &&
                    !ByteHelper.Instance.IsStartWith(bytes, StaticByteText.Instance.GetByName("HTTP/1.1 301 Moved Permanently")) &&
                    !ByteHelper.Instance.IsStartWith(bytes, StaticByteText.Instance.GetByName("HTTP/1.0 301 Moved Permanently")))
                {
                    result = true;
                    if (!isErrorPage)
                    {
                        return result;
                    }
                }

                var lenIdx = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName("\r\nContent-Length: "));
                var lenIdxEnd = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName("\r\n\r\n"));
                // lenIdx must be positive and before the blank line. A Content-Length inside the
                // body, or a buffer with no blank line yet (lenIdxEnd is -1), falls through to the
                // chunked path.
                if (lenIdx > 0 && lenIdx < lenIdxEnd)
                {
                    //Content-Length: 5426
                    var lenIdxEnd2 = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName("\r\n"), lenIdx + 1);
                    var spLenByte = ByteHelper.Instance.GetStartEndByIndex(bytes, lenIdx + StaticByteText.Instance.GetByName("\r\nContent-Length: ").Length, lenIdxEnd2);
                    var contentLenStr = Encoding.UTF8.GetString(spLenByte);
                    var contentLen = contentLenStr.ToIntTry();
                    // The body is everything after the four-byte CRLFCRLF. Example: the blank line
                    // at 90 and 104 bytes buffered with Content-Length 10 give 104 - 90 - 4 = 10,
                    // so the response is complete and equal. With 100 bytes the body is 6 < 10, so
                    // it is incomplete and isMustLengthEqual is false.
                    int pLenth = bytes.Length - (lenIdxEnd) - 4;
                    if (pLenth == contentLen)
                    {
                        isMustLengthEqual = true;
                    }
                    else
                    {
                        isMustLengthEqual = false;
                    }
                    if (pLenth < contentLen)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
                else
                {
                    // Only this exact spelling and case counts. Without it, and without a usable
                    // Content-Length, the response is reported incomplete.
                    var idxSC = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName("\r\nTransfer-Encoding: chunked\r\n"));

                    var str = Global.GetString(bytes);

                    if (idxSC > 0)
                    {
                        // Each pass reads a hex size line, records that chunk's data span, and
                        // skips the data plus its CRLF. Example: "5\r\nhello\r\n0\r\n\r\n" records
                        // a five-byte span, then an empty span for size 0, and stops.
                        var startIndex = lenIdxEnd + 4;
                        var l = 0;
                        List<int> indexList = new List<int>();
                        List<int> indexList2 = new List<int>();
                        var iTotalLen = l;
                        var li = 0;
                        do
                        {
                            li++;
                            // After breaking out, l still holds a nonzero size, so the response
                            // counts as incomplete.
                            if (li > 1000)
                            {
                                Loger.i("IsResponseEndChecker出现死循环");
                                break;
                            }
                            int realStartIndex;

                            int lLenIndex = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName("\r\n"), startIndex);
                            // A size line without its CRLF means the buffer ends mid-line.
                            if (lLenIndex == -1)
                            {
                                Loger.d("未拿到数据长度");
                                result = false;
                                return result;
                            }
                            var lbts = ByteHelper.Instance.GetStartEndByIndex(bytes, startIndex, lLenIndex);
                            var lstr = Encoding.UTF8.GetString(lbts);
                            // A malformed hex size throws, and the catch below returns false, or
                            // true if the error-page path set it.
                            l = Convert.ToInt32(lstr, 16);
                            iTotalLen += l;
                            realStartIndex = lLenIndex + 2;
                            int realEndIndex = realStartIndex + l;
                            indexList.Add(realStartIndex);
                            indexList2.Add(realEndIndex);
                            startIndex = realEndIndex + 2;
                        } while (l > 0 && startIndex < bytes.Length);
                        if (l == 0)
                        {
                            result = true;

                            // indexList includes the zero chunk, so two entries mean at least one
                            // data chunk. The merged body is the summed size in hex, the spans
                            // joined, then the terminator. Example:
                            // "5\r\nhello\r\n3\r\nabc\r\n0\r\n\r\n" becomes
                            // "8\r\nhelloabc\r\n0\r\n\r\n".
                            if (indexList.Count >= 2 && isModify)
                            {
                                List<byte> retData = new List<byte>();
                                for (var i = 0; i < lenIdxEnd + 4; i++)
                                {
                                    retData.Add(bytes[i]);
                                }
                                var lLenStr = Convert.ToString(iTotalLen, 16);
                                lLenStr += "\r\n";
                                var lLenByte = Encoding.UTF8.GetBytes(lLenStr);
                                retData.AddRange(lLenByte);//这边会出点问题 可能会把最后的0 也包含进来
                                for (var i = 0; i < indexList.Count; i++)
                                {
                                    var start = indexList[i];
                                    var end = indexList2[i];
                                    for (var j = start; j < end; j++)
                                    {
                                        retData.Add(bytes[j]);
                                    }
                                }
                                retData.AddRange(StaticByteText.Instance.GetByName("\r\n0\r\n\r\n"));
                                var bytss = retData.ToArray();
                                var sfs = Global.GetString(bytss);
                                bytes = bytss;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("检查数据包的完整性出错", ex);
            }
            return result;
        }

    }
}
