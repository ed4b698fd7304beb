/*
 * Rewrites HTTP requests and replies that pass through this client so that web pages can be served
 * from a per-visitor cache path. A caller runs analyseRequest, then RebuildRequest, then
 * AnalyseResponse and RebuildResponse on the upstream reply. All four read and fill the
 * HttpMessageInfo held in mss. RebuildRequest also sets cookieID and cacheSiteUrl, which the
 * response side depends on. For HTML and CSS replies, resource URLs are redirected under
 * cacheSiteUrl through SpeedUpMatches and BuildSpeedUpUrl, headers and cookies are added, and the
 * body is re-encoded, optionally gzipped and given new length headers. Two static dictionaries
 * behind one lock carry cookies between requests that share a cookie ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NetComm;
using NetComm.PureTcp;
using NetComm.ByteLib;

namespace NetCommClient.VirtualDriver
{
    /// <summary>
    /// 处理经过的HTTP请求和响应,重写缓存路径、cookie和资源地址
    /// </summary>
    class HttpCacheProcessor
    {
        /// <summary>
        /// 只对使用快速端口的机器有效
        /// </summary>
        private string cookieID;
        /// <summary>
        /// Cookie name built in RebuildRequest by SimpleEncodeString from a fixed prefix plus
        /// visitSiteName. Its value in the browser's Cookie header is read back as cookieID, which
        /// is also the last segment of the cache path.
        /// </summary>
        private string cookieName;
        /// <summary>
        /// Supplies visitSiteName, tagIp, is80WebServer, showAdIndex, id and userName used
        /// throughout. It is set once in the constructor.
        /// </summary>
        private ConfigItem _configItem;//快速端口配置对象
        /// <summary>
        /// Recomputed by ResetCookieId as the speed-up prefix plus htmlString. RebuildResponse and
        /// BuildSpeedUpUrl prefix rewritten URLs with it, so RebuildRequest must have run before
        /// RebuildResponse.
        /// </summary>
        public string cacheSiteUrl;
        /// <summary>
        /// RebuildRequest branches on whether the request target contains this marker.
        /// SpeedUpMatches skips values that contain it, and RebuildResponse strips htmlString from
        /// folder paths that contain it.
        /// </summary>
        public static string nat123CacheFolder = "/nat123CacheFolder/";//路径的标识
        //--------------------成对信息缓存
        private static Dictionary<string, string> dicCookieMcRequest = new Dictionary<string, string>();//以cookieID为key,以cookie内容为值
        /// <summary>
        /// Keyed by cookie ID. Maps cookie names to the Set-Cookie values captured by
        /// UpdateCookieForResponse when is80WebServer is false; UpdateCookieForRequest appends
        /// missing entries to later requests. Both maps are private static, so all instances and
        /// threads share them, and nothing in this class removes an entry.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> dicCookieMcResponse = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Single lock object for both static maps. Every read and write of those maps in this
        /// class happens inside lock(cookieHash).
        /// </summary>
        private static object cookieHash = new object();
        //--------------------成对信息缓存
        public HttpMessageInfo mss = new HttpMessageInfo();
        private NetComm.ByteLib.ByteHelper byteFun = NetComm.ByteLib.ByteHelper.Instance; //加速引擎类
        private NetComm.ByteLib.StaticByteText sbt = StaticByteText.Instance;//加速引擎用静态类
        /// <summary>
        /// Set only by ResetCookieId when it generates a new ID. RebuildResponse then adds a
        /// Set-Cookie header so the browser sends that ID back.
        /// </summary>
        private bool isSetCookie = false; //是否是第一次访问的标记
        /// <summary>
        /// Holds the marker, the encoded host and cookieID, joined by slashes. Set by ResetCookieId
        /// and removed from hostPath in RebuildResponse.
        /// </summary>
        public string htmlString = "";  //缓存路径
        /// <summary>
        /// Assigned only when is80WebServer is true, from an X-Requested-With: XMLHttpRequest
        /// header. Otherwise it keeps whatever value it had before.
        /// </summary>
        public bool isAjax = false;//是ajax请求
        public string speedUpCp = "";//加速的资源文件缓存路径
        /// <summary>
        /// Computed once per instance, on the first relative URL BuildSpeedUpUrl handles, from
        /// cacheSiteUrl with trailing slashes trimmed. A later change to cacheSiteUrl does not
        /// refresh it.
        /// </summary>
        private string hostPathForRelative = "";//相对路径使用的缓存站点地址
        /// <summary>
        /// Counts the '/'-separated segments of hostPathForRelative beyond five, floored at zero.
        /// It is added to the number of '../' steps a relative URL may keep.
        /// </summary>
        private int countForRelative = 0;//缓存站点地址中多出的目录层数

        public HttpCacheProcessor(ConfigItem configItem)
        {
            _configItem = configItem;
        }
        /// <summary>
        /// 解析请求协议
        /// </summary>
        /// <param name="inBuff">整个的请求内容</param>
        public void analyseRequest(ref byte[] inBuff)
        {
            try
            {
                DateTime s = DateTime.Now;
                #region 分割出协议头部分和内容部分
                // The limit of 2 keeps a blank line inside the body from splitting it further.
                // With no blank line the list has one element, and requestBodyBytes keeps its
                // previous value.
                List<byte[]> protocalLevel1 = byteFun.Split(inBuff, this.sbt.GetByName("\r\n\r\n"), 2);
                mss.requestHeaderBytes = protocalLevel1[0];
                if (protocalLevel1.Count >= 2)
                {
                    mss.requestBodyBytes = protocalLevel1[1];
                }
                List<byte[]> reqHeaderList = byteFun.Split(mss.requestHeaderBytes, this.sbt.GetByName("\r\n"));//协议头列表
                // Element 0 of the header list is the request line. Splitting it into at most
                // three parts yields method, target and version, even if the version text contains
                // spaces.
                List<byte[]> firstLine = byteFun.Split(reqHeaderList[0], this.sbt.GetByName(" "), 3);//第一行
                #endregion
                #region 请求类型
                // Only GET and POST are recognised by their exact bytes; any other method, such as
                // HEAD or PUT, becomes Other.
                if (byteFun.Compare(firstLine[0], this.sbt.GetByName("GET")))
                {
                    mss.requestMethod = RequestMethod.GET;
                }
                else if(byteFun.Compare(firstLine[0], this.sbt.GetByName("POST")))
                {
                    mss.requestMethod = RequestMethod.POST; 
                }
                else
                {
                    mss.requestMethod = RequestMethod.Other;
                }
                #endregion

                #region 路径处理
                byte[] cut = byteFun.RemoveEnds(firstLine[1], this.sbt.GetByName("?")); //去除问号后的查询字符串,以获取实际资源路径
                mss.folderPathBytes = byteFun.RemoveEnds(cut, this.sbt.GetByName("/")); //仅去除最后的斜线结尾,方便与配置做匹配
                // pathAndQuery keeps the full target including the query. RebuildRequest tests it
                // for the cache marker and matches the cache-path pattern against it.
                mss.pathAndQueryBytes = firstLine[1];//包含?号查询字符的路径
                mss.folderPath = Encoding.UTF8.GetString(mss.folderPathBytes);
                mss.pathAndQuery = Encoding.UTF8.GetString(mss.pathAndQueryBytes);
                string lastStartName = Encoding.UTF8.GetString(firstLine[1]);
                int lastIndexOfLine = lastStartName.LastIndexOf("/");
                try
                {
                    int questionIndex = lastStartName.IndexOf("?");
                    // A slash that appears after '?' belongs to the query. In that case the loop
                    // walks back from the '?' to the last earlier slash and uses everything before
                    // that slash as folderPath. Example: in '/a/b.php?x=1/2' the '?' is at 8 and
                    // the last slash at 12, so the slash at 2 is found and folderPath becomes
                    // '/a'.
                    if (questionIndex > 0 && lastIndexOfLine > questionIndex)//问号出现后的斜线不算路径
                    {
                        for (int i = questionIndex; i >= 0; i--)
                        {
                            if (lastStartName[i] == '/')
                            {
                                lastIndexOfLine = i;//问号出现前的访问文件
                                string minLocation = lastStartName.Remove(lastIndexOfLine);
                                mss.folderPathBytes = Encoding.UTF8.GetBytes(minLocation);
                                mss.folderPath = minLocation;
                                break;
                            }
                        }
                    }

                    try
                    {
                        string valueLastInfoWithLn = Encoding.UTF8.GetString(firstLine[1]);//试图以此值中去获取文件类型
                        string tempStr = valueLastInfoWithLn;//临时容器
                        int pointIndex = tempStr.LastIndexOf(".");//标记
                        //======修正点的位置,有些后缀在问号之后
                        try
                        {
                            // A dot inside the query does not mark the extension. The search
                            // restarts just before the '?', and tempStr is cut at the '?'.
                            // Example: in '/a.js?v=1.2' the last dot is at 9 and the '?' at 5, so
                            // the dot at 2 is used, tempStr becomes '/a.js' and the extension is
                            // '.js'.
                            int pointQuestionIndex = tempStr.IndexOf("?");
                            if (pointQuestionIndex > 0 && pointIndex > pointQuestionIndex)//问号出现后的点不算文件类型
                            {
                                for (int i = pointQuestionIndex - 1; i >= 0; i--)
                                {
                                    if (tempStr[i] == '.')
                                    {
                                        pointIndex = i;//问号出现前的最后那个点
                                        tempStr = tempStr.Remove(pointQuestionIndex);
                                        break;//找到第一个点就不再寻找
                                    }
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            Loger.e("修正文件路径中的点所在位置出错",e);
                        }
                        //--------
                        if (pointIndex > 0)
                        {
                            // When no correction was made the substring can still carry the query,
                            // so it is cut at its first '?'. Example:
                            // '/banner/banner.png?nt=999999' has its dot at 14, before the '?' at
                            // 18, so the substring '.png?nt=999999' is cut down to '.png'.
                            mss.fileExtension = tempStr.Substring(pointIndex);
                            int extQuestionIndex = mss.fileExtension.IndexOf("?");
                            if (extQuestionIndex > 0)//此问题是这样的#/banner/banner.png?nt=999999
                            {
                                mss.fileExtension = mss.fileExtension.Remove(extQuestionIndex);
                            }
                        }
                        else
                        {
                            // No dot above index 0 leaves the extension empty. The extension-based
                            // rules in buildRuleWithExtTagAndLengthAndHeader and
                            // isCompressFileType then skip their tests.
                            mss.fileExtension = "";
                        }
                    }
                    catch (Exception e)
                    {
                        Loger.e("读取文件类型出错", e);
                    }
                }
                catch (Exception e)
                {
                    Loger.e("修正文件路径中的点所在位置出错", e);
                }
                #endregion
                #region 获取协议头内容
                // Each line is split at its first colon only, so a Host value such as 'a:8080'
                // keeps its port. The value part keeps any space after the colon, which is why
                // Host is trimmed.
                foreach (byte[] item in reqHeaderList)
                {
                    try
                    {
                        List<byte[]> kvInfo = byteFun.Split(item, this.sbt.GetByName(":"), 2);
                        if (kvInfo.Count >= 2)
                        {
                            if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Accept-Encoding")))
                            {
                                // Only records that the browser accepts gzip. RebuildResponse uses
                                // acceptsGzip when deciding whether to compress the rewritten
                                // body.
                                if (byteFun.Contains(kvInfo[1], this.sbt.GetByName("gzip")))
                                {
                                    mss.acceptsGzip = true;
                                }
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("If-Modified-Since")))
                            {
                                string modifiedSince = Encoding.UTF8.GetString(kvInfo[1]);
                                mss.ifModifiedSince = modifiedSince.ToDateTimeTry();
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("If-None-Match")))
                            {
                                mss.ifNoneMatchBytes = kvInfo[1];
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Length")))
                            {
                                mss.requestContentLengthBytes = kvInfo[1];
                                // Stored both raw and parsed. In the cache-path branch,
                                // RebuildRequest replaces the header value with the length of the
                                // body it actually holds.
                                mss.requestContentLength = Encoding.UTF8.GetString(kvInfo[1]).ToIntTry();
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Host")))
                            {
                                mss.hostBytes = kvInfo[1];
                                mss.host = Encoding.UTF8.GetString(mss.hostBytes).Trim();
                                // A configured visitSiteName replaces the Host the browser sent.
                                // mss.host, which is used for cache paths and for matching page
                                // URLs, then names that site.
                                if (!_configItem.visitSiteName.IsEmpty())
                                    mss.host = _configItem.visitSiteName;
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Cookie")))
                            {
                                mss.cookieBytes = kvInfo[1];
                                mss.cookie = Encoding.UTF8.GetString(mss.cookieBytes);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one header line is logged, and the loop continues with the
                        // next line.
                        Loger.e("解析请求协议单项出错", e);
                    }
                }
                #endregion
                DateTime e1 = DateTime.Now;
                Loger.d("AnalyseRequest用时"+(e1 - s).TotalMilliseconds);
            }
            catch (Exception e)
            {
                Loger.e("解析请求协议出错", e);
            }
        }
        /// <summary>
        /// 解析响应协议
        /// </summary>
        /// <param name="inBuff">整个的响应内容</param>
        public void AnalyseResponse(ref byte[] inBuff)
        {
            try
            {
                #region 分割出协议头部分和内容部分
                DateTime s = DateTime.Now;
                // The whole reply is decoded as UTF-8 once. This text is searched for the charset
                // meta tag when the reply is not gzipped, and for the first chunk size further
                // down.
                string value = Encoding.UTF8.GetString(inBuff);
                List<byte[]> protocalLevel1 = byteFun.Split(inBuff, this.sbt.GetByName("\r\n\r\n"), 2);
                mss.responseHeaderBytes = protocalLevel1[0];
                if (protocalLevel1.Count >= 2)
                {
                    mss.responseBodyBytes = protocalLevel1[1];
                }
                List<byte[]> reqHeaderList = byteFun.Split(mss.responseHeaderBytes, this.sbt.GetByName("\r\n"));//协议头列表

                List<byte[]> firstLine = byteFun.Split(reqHeaderList[0], this.sbt.GetByName(" "), 3);//第一行
                #endregion
                #region 返回状态码
                // Only 200, 304 and 404 set a flag. Any other code leaves all three flags false,
                // while statusCodeBytes still holds the raw code.
                mss.statusCodeBytes = firstLine[1];
                if (byteFun.Compare(firstLine[1], this.sbt.GetByName("200")))
                {
                    mss.isOk = true;
                }
                else if (byteFun.Compare(firstLine[1], this.sbt.GetByName("304")))
                {
                    mss.isNotModified = true;
                }
                else if (byteFun.Compare(firstLine[1], this.sbt.GetByName("404")))
                {
                    mss.isNotFound = true;
                }
                #endregion
                #region 获取是否压缩参数
                try
                {
                    // This first pass looks only for Content-Encoding, so the body can be
                    // decompressed before the meta charset is searched in it.
                    foreach (byte[] item in reqHeaderList)
                    {
                        List<byte[]> kvInfo = byteFun.Split(item, this.sbt.GetByName(":"), 2);
                        if (kvInfo.Count >= 2)
                        {
                            if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Encoding")))
                            {
                                if (byteFun.Contains(kvInfo[1], this.sbt.GetByName("gzip")))
                                {
                                    mss.isGzip = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Loger.e("处理获取是否压缩出错",e);
                }
                #endregion
                #region 字节解压
                if (mss.isGzip)
                {
                    // From here on responseBodyBytes holds plain bytes while isGzip stays true.
                    // RebuildResponse relies on that flag to compress the body again.
                    mss.responseBodyBytes = Melmeza.UitilityFrame.Tools.ByteSerial.Decompress(mss.responseBodyBytes, true);
                }
                #endregion
                // For plain replies the meta search runs over the whole reply, headers included.
                // For gzip replies it runs over the decompressed body only.
                string contentText = value;
                if (mss.isGzip)
                {
                    contentText = Encoding.UTF8.GetString(mss.responseBodyBytes);
                }

                foreach (byte[] item in reqHeaderList)
                {
                    try
                    {
                        List<byte[]> kvInfo = byteFun.Split(item, this.sbt.GetByName(":"), 2);
                        if (kvInfo.Count >= 2)
                        {
                            if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Encoding")))
                            {
                                if (byteFun.Contains(kvInfo[1], this.sbt.GetByName("gzip")))
                                {
                                    mss.isGzip = true;
                                }
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Last-Modified")))
                            {
                                string lastModified = Encoding.UTF8.GetString(kvInfo[1]);
                                // DateTime.Parse throws on an unparseable Last-Modified value. The
                                // per-line catch logs the error, and the remaining header lines
                                // are still read.
                                mss.lastModified = DateTime.Parse(lastModified);
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("ETag")))
                            {
                                mss.eTagBytes = kvInfo[1];
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Length")))
                            {
                                mss.responseContentLengthBytes = kvInfo[1];
                                mss.responseContentLength = Encoding.UTF8.GetString(kvInfo[1]).ToIntTry();
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Set-Cookie")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("Set-cookie")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("set-cookie")))
                            {
                                // Each matching line overwrites setCookie, so only the last
                                // Set-Cookie line remains here. UpdateCookieForResponse reads all
                                // of them from the header text instead.
                                mss.setCookieBytes = kvInfo[1];
                                mss.setCookie = Encoding.UTF8.GetString(mss.setCookieBytes);
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Transfer-Encoding")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("Transfer-encoding")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("transfer-encoding")))
                            {
                                // A chunked reply makes RebuildResponse strip the chunk framing
                                // and send the body again as one chunk.
                                if (byteFun.Contains(kvInfo[1], this.sbt.GetByName("chunked")))
                                {
                                    mss.isChunked = true;
                                }
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Disposition")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-disposition")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("content-disposition")))
                            {
                                // This flag makes RebuildResponse turn compression off and finally
                                // send the received bytes unchanged.
                                mss.hasContentDisposition = true;
                            }
                            else if (byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-Type")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("Content-type")) || byteFun.Compare(kvInfo[0], this.sbt.GetByName("content-type")))
                            {
                                mss.contentTypeBytes = kvInfo[1];
                                string contentType = Encoding.UTF8.GetString(mss.contentTypeBytes);
                                // text/html is tested first, so one Content-Type never sets both
                                // isHtml and isCss.
                                if (byteFun.Contains(mss.contentTypeBytes, this.sbt.GetByName("text/html")))
                                {
                                    mss.isHtml = true;
                                }
                                else if (byteFun.Contains(mss.contentTypeBytes, this.sbt.GetByName("text/css")))
                                {
                                    mss.isCss = true;
                                }
                                // A charset is resolved only for HTML or CSS. Other types keep the
                                // responseEncoding mss already holds, and isEncodingKnown stays
                                // false.
                                if (mss.isHtml || mss.isCss)
                                {
                                    try
                                    {
                                        string headerCharset = "";
                                        string metaCharset = "";//meta中的编码类型
                                        // Everything after 'charset=' in the Content-Type value
                                        // counts as the header charset. Example: 'text/html;
                                        // charset=gbk' gives 'gbk'.
                                        int charsetltindex = contentType.IndexOf("charset=");
                                        if (charsetltindex >= 0)
                                        {
                                            headerCharset = contentType.Substring(charsetltindex + "charset=".Length);
                                            Loger.d("协议头的编码类型"+headerCharset);
                                        }
                                        // Takes the first meta tag that has a charset attribute,
                                        // quoted or not. [\w-]+ captures names such as 'utf-8' or
                                        // 'gb2312'.
                                        string pattern = @"<meta\s{1}[^<>]*charset=""{0,1}(?<key>[\w-]+)""{0,1}[^<>]*>";
                                        Match match = System.Text.RegularExpressions.Regex.Match(contentText, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                        if (match.Success)
                                        {
                                            metaCharset = match.Groups["key"].Value;
                                            Loger.d("文档里边的编码类型"+metaCharset);
                                        }
                                        string charset = "";
                                        // Selection rules: a charset found in only one place wins,
                                        // and both equal gives that value. Both empty leaves
                                        // charset empty. When they differ, the body is decoded
                                        // with the header charset; if the result contains any
                                        // configured error marker the meta charset is used,
                                        // otherwise the header charset is kept.
                                        if (!headerCharset.IsEmpty() && metaCharset.IsEmpty())
                                        {
                                            charset = headerCharset;
                                        }
                                        else if (headerCharset.IsEmpty() && !metaCharset.IsEmpty())
                                        {
                                            charset = metaCharset;
                                        }
                                        else if (headerCharset.IsEmpty() && metaCharset.IsEmpty())
                                        {
                                            Loger.d("编码均为空");
                                        }
                                        else if (headerCharset == metaCharset)
                                        {
                                            charset = headerCharset;
                                        }
                                        else
                                        {
                                            // GetEncoding throws for an unknown charset name. The
                                            // catch below then leaves the encoding unknown, and
                                            // the auto-detection further down may still pick one.
                                            string testText = System.Text.Encoding.GetEncoding(headerCharset).GetString(mss.responseBodyBytes);
                                            string errorChars = Global.SettingValue("errorEncodeChars", "��,锟斤,");
                                            // The setting is a comma-separated list of marker
                                            // strings. Empty entries are dropped before testing.
                                            List<string> errorCharList = errorChars.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                            foreach (string gj in errorCharList)
                                            {
                                                if (testText.Contains(gj))
                                                {
                                                    Loger.d("编码有误将使用内容编码");
                                                    charset = metaCharset;
                                                    break;
                                                }
                                            }
                                            if ((charset.IsEmpty()))
                                            {
                                                charset = headerCharset;
                                            }
                                        }

                                        if (!charset.IsEmpty())
                                        {
                                            Loger.d("最终使用" + charset);
                                            // isEncodingKnown gates all text rewriting in
                                            // RebuildResponse. Without it, HTML and CSS get only
                                            // header, chunk and compression handling.
                                            mss.responseEncoding = System.Text.Encoding.GetEncoding(charset);
                                            mss.isEncodingKnown = true;
                                        }
                                        else
                                        {
                                            Loger.d("无编码信息将使用默认编码");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Loger.e("获取编码出错",e);
                                    }

                                }
                                if (mss.isHtml || mss.isCss)
                                {
                                    // Runs only when neither header nor meta gave a usable charset
                                    // and autoTestEncodingWhenUnknown is on, which it is by
                                    // default.
                                    if (!mss.isEncodingKnown && Global.SettingValue("autoTestEncodingWhenUnknown", true.ToString()).ToBoolTry())
                                    {
                                        try
                                        {
                                            byte[] bytes = mss.responseBodyBytes;
                                            // A body with no byte that has the high bit set is
                                            // treated as UTF-8 without further tests. Otherwise
                                            // UTF-8 validity is checked first and a GBK
                                            // double-byte layout second. If both fail, the
                                            // encoding stays unknown.
                                            if (ST<Utf8Validation.Utf8Validator>.Obj.ContainsHighBitByte(bytes))
                                            {
                                                bool isUtf8;
                                                bool isUtf8Test = ST<Utf8Validation.Utf8Validator>.Obj.ValidateUtf8(bytes, out isUtf8);
                                                if (isUtf8Test && isUtf8)//utf8-nobom
                                                {
                                                    mss.responseEncoding = Encoding.UTF8;
                                                    mss.isEncodingKnown = true;
                                                    Loger.d("ByteLib.EncodingTester获得了utf8编码");
                                                }
                                                else
                                                {
                                                    bool isGbk;
                                                    bool isGbkTest = ST<Utf8Validation.Utf8Validator>.Obj.ValidateDoubleByteLayout(bytes, out isGbk);
                                                    if (isGbkTest && isGbk)
                                                    {
                                                        mss.responseEncoding = Encoding.GetEncoding("gbk");
                                                        mss.isEncodingKnown = true;
                                                        Loger.d("ByteLib.EncodingTester获得了gbk编码");
                                                    }
                                                    else
                                                    {
                                                        Loger.i("无法识别编码" + mss.isCss.ToStringTry());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                mss.responseEncoding = Encoding.UTF8;
                                                mss.isEncodingKnown = true;
                                                Loger.d("ByteLib.EncodingTester获得测试不含中文，所以使用utf8");
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Loger.e("从数据智能获取编码出错", e);
                                        }
                                    }
                                }
                            }
                            // With no Content-Length recorded, the first hex number on its own
                            // line right after the header block is read as the first chunk size.
                            // Example: '\r\n\r\n1A3\r\n' gives 0x1A3 = 419.
                            if (mss.responseContentLengthBytes.Length == 0)
                            {
                                string chunkPattern = @"\r\n\r\n(?<length>[0-9A-F]+)\r\n";
                                Match match = System.Text.RegularExpressions.Regex.Match(value, chunkPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (match.Success)
                                {
                                    mss.hasChunkedBody = true;
                                    string lengthStr = match.Groups["length"].Value;
                                    int bytesLenght = Convert.ToInt32(lengthStr, 16);
                                    mss.responseContentLength = bytesLenght;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Loger.e("解析响应协议单项出错",e);
                    }
                }
                DateTime e1 = DateTime.Now;
                Loger.d("AnalyseResponse用时" + (e1 - s).TotalMilliseconds);
            }
            catch (Exception e)
            {
                Loger.e("解析响应协议出错", e);
            }
        }
        /// <summary>
        /// 重新构建头数据
        /// </summary>
        /// <param name="inBuff"></param>
        public void RebuildRequest(ref byte[] inBuff)
        {
            DateTime s = DateTime.Now;
            // RemoveStartEnd is given '\r\nAccept-Encoding' and '\r\n' as bounds on both buffers,
            // to take the Accept-Encoding line out of the upstream request. acceptsGzip was
            // already recorded by analyseRequest.
            string startLinkR = "\r\nAccept-Encoding";
            string endLink = "\r\n";
            inBuff = NetComm.ByteLib.ByteHelper.Instance.RemoveStartEnd(inBuff, startLinkR, endLink);
            mss.requestHeaderBytes = NetComm.ByteLib.ByteHelper.Instance.RemoveStartEnd(mss.requestHeaderBytes, startLinkR, endLink);

            #region 插入客户端ip
            try
            {
                // Enabled by default. Any failure here, for example a tagIp without a colon, is
                // logged and the rest of the rewrite continues.
                bool isEnableClientIpInsrt = Global.SettingValue("isEnableClientIpInsrt", true.ToString()).ToBoolTry();
                if (isEnableClientIpInsrt)
                {
                    string tagIp = _configItem.tagIp;
                    int isfindIndex = tagIp.IndexOf("远程") + 2;
                    string remoteIPinfo = tagIp.Substring(isfindIndex);
                    string[] remoteIPinfoArray = remoteIPinfo.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    string remoteIP = remoteIPinfoArray[0];
                    string remotePort = remoteIPinfoArray[1];

                    // The same update goes to the outgoing buffer and to the stored header. Later
                    // rebuilds from reqBigHeader therefore keep it.
                    ST<NetComm.WebServer.WebContentConvert>.Obj.UpdateProxyIp(ref inBuff, remoteIP, true, "", remotePort.ToIntTry(),_configItem.userName);
                    ST<NetComm.WebServer.WebContentConvert>.Obj.UpdateProxyIp(ref mss.requestHeaderBytes, remoteIP, true, "", remotePort.ToIntTry(), _configItem.userName);
                }
            }
            catch (Exception e)
            {
                Loger.e("处理proxy信息出错",e);
            }
            #endregion
            #region 站点需要cookieId
            try
            {
                // cookieName depends only on visitSiteName, so all visitors of one site share the
                // cookie name and differ only in its value.
                cookieName = UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString("galdaza"+_configItem.visitSiteName);
                string cookie = mss.cookie;
                Loger.d("cookieaanat123" + _configItem.visitSiteName + cookieName);
                string reqBigHeader = Encoding.UTF8.GetString(mss.requestHeaderBytes);
                // A target without the cache marker is a normal page request. Its cookie ID comes
                // from the browser cookie or is generated.
                if (!mss.pathAndQuery.Contains(nat123CacheFolder))
                {
                    #region  当路径不属于缓存
                    if (!cookie.IsEmpty())
                    {
                        // \w+ stops at ';' or a space, so only the ID is captured. The whole
                        // 'name=id' pair is then removed from both buffers, which keeps it out of
                        // the upstream request, and reqBigHeader is refreshed from the edited
                        // header.
                        string cookieIdPattern = cookieName + @"=(?<cookieID>\w+)";
                        Match match = System.Text.RegularExpressions.Regex.Match(cookie, cookieIdPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            cookieID = match.Groups["cookieID"].Value;
                            string cookiePair = cookieName + "=" + cookieID;
                            byte[] cookiePairBytes = Encoding.UTF8.GetBytes(cookiePair);
                            inBuff = NetComm.ByteLib.ByteHelper.Instance.Replace(inBuff, cookiePairBytes, new byte[0]);
                            mss.requestHeaderBytes = NetComm.ByteLib.ByteHelper.Instance.Replace(mss.requestHeaderBytes, cookiePairBytes, new byte[0]);
                            reqBigHeader = Encoding.UTF8.GetString(mss.requestHeaderBytes);
                            mss.cookie = mss.cookie.Replace("cookieToReplace", "");
                        }
                    }
                    // Runs even when no cookie matched. If no ID came from the cookie and none is
                    // held from earlier, a new one is generated and isSetCookie is set.
                    ResetCookieId();
                    // Uses the cacheSiteUrl that ResetCookieId just computed. It is cut out of
                    // inBuff only when it is longer than five bytes and found past index 0.
                    byte[] cacheSiteUrlBytes = Encoding.UTF8.GetBytes(cacheSiteUrl);//去除请求中的缓存站点地址
                    if (cacheSiteUrlBytes.Length > 5 && NetComm.ByteLib.ByteHelper.Instance.IndexOf(inBuff, cacheSiteUrlBytes) > 0)
                    {
                        inBuff = NetComm.ByteLib.ByteHelper.Instance.Replace(inBuff, cacheSiteUrlBytes, new byte[0]);
                    }
                    #endregion
                }
                else
                {
                    #region 当路径属于缓存时
                    // The pattern is the marker, a host segment, a cookie ID of at least 30
                    // non-slash characters, then anything up to the last slash. A generated ID
                    // starts with 32 hex digits, enough for the minimum. Example: marker + 'h/' +
                    // id + '/img/a.png' gives tagPart = marker + 'h/' + id.
                    string dicCookieMcRequestPattern = "(?<tagPart>" + nat123CacheFolder + "(?<hostName>[^/]+)/(?<cookieId>[^/]{30,}))(?<path>.*)/";
                    Match dicCookieMcRequestMatch = System.Text.RegularExpressions.Regex.Match(mss.pathAndQuery, dicCookieMcRequestPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (dicCookieMcRequestMatch.Success)
                    {
                        string cookId = dicCookieMcRequestMatch.Groups["cookieId"].Value;
                        cookieID = cookId;
                        lock (cookieHash)
                        {
                            // Stored cookies go in front of an existing Cookie value, followed by
                            // ';'. If there is no Cookie line, they are appended as a new one.
                            if (dicCookieMcRequest.ContainsKey(cookId))
                            {
                                string dicCookieMcRequestString = dicCookieMcRequest[cookId];
                                dicCookieMcRequestString = dicCookieMcRequestString.TrimStart(new char[] { ' ' });
                                string dicCookieMcRequestStr = "\r\nCookie: ";
                                if (reqBigHeader.Contains(dicCookieMcRequestStr))
                                {
                                    reqBigHeader = reqBigHeader.Replace(dicCookieMcRequestStr, dicCookieMcRequestStr + dicCookieMcRequestString + ";");
                                }
                                else
                                {
                                    reqBigHeader = reqBigHeader + dicCookieMcRequestStr + dicCookieMcRequestString;
                                }
                            }
                        }
                        #region 清理现场
                        // Content-Length is reset to the body actually captured, because the
                        // header text is about to be rebuilt around mss.requestBodyBytes.
                        int lengthValue = mss.requestBodyBytes.Length;

                        string contentLengrhStr = @"Content-Length: (?<length>\d+)";
                        Match match = System.Text.RegularExpressions.Regex.Match(reqBigHeader, contentLengrhStr, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            reqBigHeader = reqBigHeader.ReplaceGroup(match.Groups["length"], lengthValue.ToString());
                        }
                        string parhHeadStr = dicCookieMcRequestMatch.Groups["tagPart"].Value;
                        // Removing tagPart from the header text turns the request target back into
                        // the site's own path. Example: marker + 'h/' + id + '/img/a.png' becomes
                        // '/img/a.png'.
                        reqBigHeader = reqBigHeader.Replace(parhHeadStr, "");
                        if (dicCookieMcRequestMatch.Success)
                        {
                            // Host is set to visitSiteName, so the upstream request carries the
                            // configured site name instead of the cache address.
                            string hostName = _configItem.visitSiteName;

                            string hostPattern = @"Host:\s*(?<hostName>[^\r\n]+)";
                            Match hostMatch = System.Text.RegularExpressions.Regex.Match(reqBigHeader, hostPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (hostMatch.Success)
                            {
                                reqBigHeader = reqBigHeader.ReplaceGroup(hostMatch.Groups["hostName"], hostName);
                            }
                        }

                        // Header text, a blank line, then the body bytes. This replaces inBuff
                        // entirely, so earlier byte edits to inBuff survive only if they were also
                        // made to mss.requestHeaderBytes.
                        byte[] totalBytes = Encoding.UTF8.GetBytes(reqBigHeader + "\r\n\r\n");
                        inBuff = NetComm.ByteLib.ByteHelper.Instance.Concat(totalBytes, mss.requestBodyBytes);
                        #endregion
                    }
                    else
                    {
                        try
                        {
                            // Handles a marker path without a valid cookie ID. First the marker
                            // plus the encoded host is removed, then any remaining marker is
                            // replaced by a single '/'.
                            int tagIndex = NetComm.ByteLib.ByteHelper.Instance.IndexOf(inBuff, NetComm.ByteLib.StaticByteText.Instance.GetByName(nat123CacheFolder));
                            if (tagIndex >= 0)
                            {
                                inBuff = NetComm.ByteLib.ByteHelper.Instance.Replace(inBuff, NetComm.ByteLib.StaticByteText.Instance.GetByName(nat123CacheFolder + UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString(mss.host)), new byte[0]);
                                inBuff = NetComm.ByteLib.ByteHelper.Instance.Replace(inBuff, NetComm.ByteLib.StaticByteText.Instance.GetByName(nat123CacheFolder), NetComm.ByteLib.StaticByteText.Instance.GetByName("/"));
                            }

                        }
                        catch (Exception e)
                        {
                            Loger.e("修正路径出错",e);
                        }
                    }
                    // Runs after either cache branch. An ID taken from the path is kept unless the
                    // rebuild rule in ResetCookieId applies; if no ID matched and none is held, a
                    // new one is created.
                    ResetCookieId();
                    #endregion
                }
                // The host group stops at ':', so any port is excluded. The Host is replaced, and
                // inBuff rebuilt, only when it is a literal IP that differs from visitSiteName.
                string regex = @"\r\nHost:\s*(?<hostName>[^\r\n:]+)";//给替换后的站点指定必要的host
                Match matchHost = System.Text.RegularExpressions.Regex.Match(reqBigHeader, regex);
                if (matchHost.Success)
                {
                    string hostName = matchHost.Groups["hostName"].Value;

                    if (ST<NetComm.Biz.TcpFunctionHelper>.Obj.IsIP(hostName))
                    {
                        if (hostName != _configItem.visitSiteName)
                        {
                            reqBigHeader = reqBigHeader.ReplaceGroup(matchHost.Groups["hostName"], _configItem.visitSiteName);

                            byte[] totalBytes = Encoding.UTF8.GetBytes(reqBigHeader + "\r\n\r\n");
                            inBuff = NetComm.ByteLib.ByteHelper.Instance.Concat(totalBytes, mss.requestBodyBytes);
                        }
                    }
                }
                // Runs last, so the Cookie line it edits already reflects every change above.
                UpdateCookieForRequest(ref inBuff, ref reqBigHeader);
                if(_configItem.is80WebServer)
                {
                    bool isAjaxRequest = System.Text.RegularExpressions.Regex.IsMatch(reqBigHeader, "\r\nX-Requested-With: XMLHttpRequest", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (isAjaxRequest)
                    {
                        isAjax = true;
                    }
                    else
                    {
                        isAjax = false;
                    }

                }
                DateTime e1 = DateTime.Now;
                Loger.d("RebuildRequest用时" + (e1 - s).TotalMilliseconds);
            }
            catch (Exception e)
            {
                Loger.e("RebuildRequest出错",e);
            }
            #endregion
        }
        /// <summary>
        /// 把为此cookieID保存的响应cookie补进请求头中
        /// </summary>
        private void UpdateCookieForRequest(ref byte[] inBuff, ref string reqBigHeader)
        {
            try
            {
                // The saved map for this ID is copied under the lock. The merge below then works
                // on a snapshot while other threads may update the shared map.
                Dictionary<string, string> savedCookies = null;
                lock (cookieHash)
                {
                    if (!cookieID.IsEmpty() && dicCookieMcResponse.ContainsKey(cookieID))
                    {
                        savedCookies = new Dictionary<string, string>(dicCookieMcResponse[cookieID]);
                    }
                }
                if (savedCookies != null)
                {
                    if (savedCookies.Count >= 0)
                    {
                        string cookieLinePattern = @"\r\nCookie:(?<cookies>[^\r\n]+)";
                        Match cookieLineMatch = System.Text.RegularExpressions.Regex.Match(reqBigHeader, cookieLinePattern);
                        // Pairs are parsed from the existing Cookie line, keeping the first
                        // occurrence of each name. Saved names already present stay as the browser
                        // sent them; the others are appended as '; name=value'. Example: browser
                        // 'a=1' and saved {a: 9, b: 2} give 'a=1; b=2'. With no Cookie line
                        // nothing is added.
                        if (cookieLineMatch.Success)
                        {
                            Group cookiesGroup = cookieLineMatch.Groups["cookies"];
                            string cookies = cookiesGroup.Value;
                            string cookiePattern = @"(?<key>[^=,;\r\n\s]+)=(?<value>[^=,;\r\n\s]+)";
                            MatchCollection cookieMatches = System.Text.RegularExpressions.Regex.Matches(cookies, cookiePattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (cookieMatches.Count >= 0)
                            {
                                Dictionary<string, Group> existCookies = new Dictionary<string, Group>();
                                foreach (Match item in cookieMatches)
                                {
                                    string key = item.Groups["key"].Value;
                                    if (!existCookies.ContainsKey(key))
                                    {
                                        existCookies.Add(key, item);
                                    }
                                    else
                                    {
                                        Loger.d("dicCookieMc请求cookie中存在着重复的值");
                                    }
                                }
                                foreach (KeyValuePair<string, string> item in savedCookies)
                                {
                                    if (existCookies.ContainsKey(item.Key))
                                    {
                                        Loger.d("已存在" + item.Key);
                                    }
                                    else
                                    {
                                        cookies += string.Format("; {0}={1}", item.Key, item.Value);
                                    }
                                }
                            }
                            // The header group is replaced, and inBuff rebuilt from header plus
                            // body, only when the cookie text actually changed.
                            if (cookies != cookiesGroup.Value)
                            {
                                reqBigHeader = reqBigHeader.ReplaceGroup(cookiesGroup, cookies);
                                byte[] totalBytes = Encoding.UTF8.GetBytes(reqBigHeader + "\r\n\r\n");
                                inBuff = NetComm.ByteLib.ByteHelper.Instance.Concat(totalBytes, mss.requestBodyBytes);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Loger.e("UpdateCookieForRequest出错", e);
            }
        }
        /// <summary>
        /// 只对使用快速端口的机器有效
        /// 如果cookieID为空，或cookieID不是以机器码的hash值结尾时，构建cookie,以保证浏览相同的镜像文件。
        /// 并且设置缓存路径。
        /// </summary>
        private void ResetCookieId()
        {
            // Rebuild rule: when is80WebServer and isEnableResetCookieId are both on, an ID that
            // contains '_' but does not end with the HardMd5 value is replaced. An ID without '_'
            // is kept.
            bool isRebuildCookieId = false;
            try
            {
                if (_configItem.is80WebServer)
                {
                    bool isResetCookieId = Global.SettingValue("isEnableResetCookieId", "true").ToBoolTry();
                    if (isResetCookieId)
                    {
                        if (cookieID.ToStringTry().Contains("_") && !cookieID.EndsWith(NetComm.Biz.BizCommonFunction.HardMd5))
                        {
                            isRebuildCookieId = true;
                            Loger.d("重置cookieid");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Loger.e("处理重置cookieid出错",e);
            }
            // A new ID is 32 hex digits from Guid format 'n', the current time formatted with
            // dataTimeFormat and encoded, '_' and HardMd5. An empty format gives the default
            // DateTime text. isSetCookie makes RebuildResponse send the new ID to the browser.
            if (cookieID.IsEmpty() || isRebuildCookieId)
            {
                string dataTimeFormat = Global.SettingValue("dataTimeFormat", "");
                cookieID = Guid.NewGuid().ToString("n") + UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString(DateTime.Now.ToString(dataTimeFormat), 2) + "_" + NetComm.Biz.BizCommonFunction.HardMd5;
                isSetCookie = true;
            }
            // htmlString and cacheSiteUrl are rebuilt on every call, even when the ID is
            // unchanged, so they match the current mss.host and ID.
            string serverSidefix = ST<SpeedUpHelper>.Obj.GetSpeedUpIp(_configItem);
            htmlString = nat123CacheFolder + UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString(mss.host) + "/" + cookieID;
            cacheSiteUrl = serverSidefix + htmlString;
        }
        /// <summary>
        /// 是否是html
        /// </summary>
        /// <returns></returns>
        private bool buildRuleWithExtTagAndLengthAndHeader(string htmlOrValueInfo)
        {
            // Returns true only when three tests pass: the extension, if any, does not match the
            // not-HTML pattern; the reply's Content-Type was text/html; and the body matches
            // regexIsHtml, which is '<html' or '</html>' by default. A pattern error is logged,
            // and the content-type test still runs.
            try
            {
                string notHtmlTypes = Global.SettingValue("regexIsNotHtmlFileTypes", @"^\.(exe|rar|iso|zip|doc|xls|docx|xlsx|css|js|jpg|png|bmp|gif){1}$");
                if (!(mss.fileExtension.IsEmpty()) && !(notHtmlTypes.Trim().IsEmpty()))
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(mss.fileExtension.ToStringTry(), notHtmlTypes, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        Loger.d("不是html文件类型");
                        return false;
                    }
                }

            }
            catch (Exception e)
            {
                Loger.e("根据文件类型判断否是html出错", e);
            }
            //保证是一个网页
            if (!mss.isHtml)
            {
                return false;
            }
            string htmlPattern = Global.SettingValue("regexIsHtml", @"(<html|</html>)");
            bool isHtml = System.Text.RegularExpressions.Regex.IsMatch(htmlOrValueInfo, htmlPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (isHtml)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 根据文件类型判断否可以压缩
        /// </summary>
        /// <returns></returns>
        private bool isCompressFileType(int xBytesLenght)
        {
            // Returns false only when a non-empty extension matches regexIsNotCompressFileTypes.
            // That pattern is anchored at the start only, so '.pngx' also matches. The byte count
            // appears only in the log line.
            try
            {
                string notCompressPattern = Global.SettingValue("regexIsNotCompressFileTypes", @"^\.(rar|zip|swf|jpg|gif|png|bmp)");
                if (!(mss.fileExtension.IsEmpty()) && !(notCompressPattern.Trim().IsEmpty()))
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(mss.fileExtension.ToStringTry(), notCompressPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        Loger.d("不压缩的文件类型" + xBytesLenght);
                        return false;
                    }
                }

            }
            catch (Exception e)
            {
                Loger.e("根据文件类型判断否可以压缩出错",e);
            }
            return true;
        }
        #region 重新计算byte字节:主体逻辑
        /// <summary>
        /// Rewrites the reply sent back to the browser. HTML that passes
        /// buildRuleWithExtTagAndLengthAndHeader, with a known encoding, gets cookies, redirected
        /// resource URLs, configured inserts and marker headers; CSS gets url() rewriting. The body
        /// is then re-encoded if it changed, reframed as one chunk when chunked, compressed when
        /// allowed, and given a new Content-Length before inBuff is replaced.
        /// </summary>
        public void RebuildResponse(ref byte[] inBuff, bool hasServerError = false)
        {
            byte[] responseBytes = inBuff;
            bool isHeaderExceptionProccessed = false;
            try
            {
                DateTime s = DateTime.Now;
                // With isNotProccessWhenIsGzip on (the default), a gzip reply that is neither HTML
                // nor CSS returns at once. inBuff still holds the compressed bytes as received.
                if (mss.isGzip)
                {
                    if (ExtFunction.FileKeyValueEx("isNotProccessWhenIsGzip", "true", ".txt").ToBoolTry())
                    {
                        if ((!mss.isHtml) && (!mss.isCss))
                        {
                            return;
                        }
                    }
                }
                #region 定义基础数据
                // speedUpFileType lists extensions matched exactly. regexCacheFileType catches
                // extensions that still carry a query, such as '.css?v=1'. Both feed the type test
                // in SpeedUpMatches.
                string speedUpFileType = Global.SettingValue("speedUpFileType", ".jpg,.gif,.png,.js,.css,.ico,.flv,.mp3,.bmp,.exe");
                string cacheFileType = Global.SettingValue("regexCacheFileType", @"(\.(css|js|jpg|gif|png)\?[\w=]+)");
                List<string> speedUpFileTypeList = speedUpFileType.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                string adCodes = Global.SettingValue("adCodes", "");
                string defaultSpeedUpDomain = Global.SettingValue("speedUpDefaultIp", "");
                bool isCompress = Global.SettingValue("isClientCompress", true.ToString()).ToBoolTry();
                bool isSpeedUp = Global.SettingValue("isSpeedUp", true.ToString()).ToBoolTry();
                // hostPath starts as the request folder. A folder inside the cache path has
                // htmlString removed, so the path is relative to the site root.
                string hostPath = Encoding.UTF8.GetString(mss.folderPathBytes);
                if(hostPath.Contains(nat123CacheFolder))
                {
                    hostPath = hostPath.Replace(htmlString,"");
                }
                string hostname = mss.host;
                string cacheFileHeader = Encoding.UTF8.GetString(mss.responseHeaderBytes);
                // The body is decoded with responseEncoding. htmlvalueBefor keeps the text as
                // received, so a later change in length shows that something was rewritten.
                string html = mss.responseEncoding.GetString(mss.responseBodyBytes);
                string htmlvalueBefor = html;
                // An empty body returns early and leaves inBuff unchanged.
                if (html.IsEmpty())
                {
                    return;
                }
                #endregion
                // Compression eligibility is tested for HTML pages, or for every reply when
                // isCompressAllFile is on (the default). Otherwise isCompress_Rule stays false.
                bool is_Rule = buildRuleWithExtTagAndLengthAndHeader(html);
                bool isCompress_Rule = false;
                if (is_Rule || Global.SettingValue("isCompressAllFile","true").ToBoolTry())
                {
                    isCompress_Rule = isCompressFileType(mss.responseBodyBytes.Length);
                }
                if (mss.hasContentDisposition) //如果类型是一个可以直接另存为的文件，就不压缩
                {
                    Loger.d("输出文件");
                    isCompress_Rule = false;
                }
                if (is_Rule)
                {
                    #region 获取站点basePath
                    try
                    {
                        string patternBasePath = @"<base[^><]*href=[""']?(?<url>[^>""'\s]*)[^><]*>";
                        Match matchBase = System.Text.RegularExpressions.Regex.Match(html, patternBasePath);
                        if (matchBase.Success)
                        {
                            string basePath = matchBase.Groups["url"].Value;
                            int fixLocationIndex = basePath.IndexOf("/", basePath.StartsWith("https://") ? 8 : 7);
                            if (fixLocationIndex > 0)
                            {
                                string fixedBasePath = basePath.Substring(fixLocationIndex);
                                fixedBasePath = fixedBasePath.TrimEnd(new char[] { '/' });
                                hostPath = fixedBasePath;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Loger.e("处理basePath出错",e);
                    }
                    #endregion
                }
                #region 保存请求的cookie
                // Saves the browser's whole Cookie header under cookieID, so later requests
                // through the cache path can carry it. Each reply of this kind overwrites the
                // saved value.
                if (!mss.cookie.IsEmpty() && _configItem.is80WebServer)//处理cookieId
                {
                    lock (cookieHash)
                    {
                        if (dicCookieMcRequest.ContainsKey(cookieID) == false)
                        {
                            dicCookieMcRequest.Add(cookieID, "");
                        }
                        dicCookieMcRequest[cookieID] = mss.cookie;
                    }
                }
                #endregion
                #region 如果格式是html这样处理
                if (is_Rule)
                {
                    if (mss.isEncodingKnown)
                    {
                        #region 处理cookie
                        // Issued only when ResetCookieId created a new ID. It adds 'Set-Cookie:
                        // cookieName=cookieID;Path=/', an Expires date cookieKeepDay days ahead (7
                        // by default, omitted when zero or less), and any cookieTags text.
                        if (isSetCookie)
                        {
                            cacheFileHeader = cacheFileHeader + "\r\n";
                            cacheFileHeader = cacheFileHeader + "Set-Cookie: " + cookieName + "=" + cookieID + ";Path=/";
                            int cookieKeepDay = Global.SettingValue("cookieKeepDay", "7").ToIntTry();
                            if (cookieKeepDay > 0)
                            {
                                DateTime time = DateTime.Now;
                                DateTime time2 = time.AddDays(cookieKeepDay);
                                string expiresTime = System.ExtFunction.ToHtmlDateTimeTry(time2);
                                cacheFileHeader = cacheFileHeader + "; Expires=" + expiresTime;
                            }
                            cacheFileHeader = cacheFileHeader + Global.SettingValue("cookieTags", "");
                        }
                        // isSetIpCookie, off by default, adds a second cookie that carries the
                        // name and the ID joined by '|'.
                        bool _isSetIpCookie = Global.SettingValue("isSetIpCookie", false.ToString()).ToBoolTry();
                        if (_isSetIpCookie)
                        {
                            cacheFileHeader = cacheFileHeader + "\r\n";
                            cacheFileHeader = cacheFileHeader + "Set-Cookie: " + UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString("nat123cookie") + "=" + cookieName + "|" + cookieID + ";Path=/";
                            int cookieKeepDay = Global.SettingValue("cookieKeepDayForIp", "7").ToIntTry();
                            if (cookieKeepDay > 0)
                            {
                                DateTime time = DateTime.Now;
                                DateTime time2 = time.AddDays(cookieKeepDay);
                                string expiresTime = System.ExtFunction.ToHtmlDateTimeTry(time2);
                                cacheFileHeader = cacheFileHeader + "; Expires=" + expiresTime;
                            }
                        }
                        // On by default. Adds a cookie whose value is HardMd5 to every HTML reply
                        // with a known encoding.
                        bool isSetSessionCookie = Global.SettingValue("isSetSessionCookie", true.ToString()).ToBoolTry();
                        if (isSetSessionCookie)
                        {
                            cacheFileHeader = cacheFileHeader + "\r\n";
                            cacheFileHeader = cacheFileHeader + "Set-Cookie: nat123session4slb=" + NetComm.Biz.BizCommonFunction.HardMd5 + ";Path=/";
                        }
                        #endregion
                        #region 处理加速
                        if (isSpeedUp && is_Rule)//需要构建域+文件路径的加速替换模式确保缓存问题
                        {
                            try
                            {
                                // The configured placeholder text in the page is replaced by
                                // cacheSiteUrl without trailing slashes, before any other
                                // rewriting.
                                string nat123CacheUrl = Global.SettingValue("nat123CacheUrl", "{nat123CacheUrl}");
                                html = html.Replace(nat123CacheUrl, cacheSiteUrl.TrimEnd(new char[] { '/' }));

                                string notNat123SpeedUpPage = Global.SettingValue("nat123SpeedUpPage", @"<meta name=""nat123SpeedUpPage"" content=""false"" />");
                                bool isSpeedUpPage = true;
                                // A page containing the opt-out meta tag keeps its URLs, although
                                // the placeholder substitution above has already been applied.
                                if (html.Contains(notNat123SpeedUpPage))
                                {
                                    isSpeedUpPage = false;
                                }
                                if (isSpeedUpPage)//不处于黑名单中
                                {
                                    #region 自加速
                                    //以下正则匹配以第一级>开始批量替换第二级匹配的内容
                                    string regexRule1 = @"<(?<level1>[^>]{10,})>";//大于10匹配更可靠
                                    // Every tag body of at least ten characters is a candidate.
                                    // Tags whose names are filtered out are skipped, as are tags
                                    // lying strictly inside script content.
                                    MatchCollection matchsLevel1 = System.Text.RegularExpressions.Regex.Matches(html, regexRule1, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    List<Group> level1Groups = new List<Group>();
                                    List<string> level1Values = new List<string>();
                                    string regexNoSpeedUpControl = Global.SettingValue("regexNoSpeedUpControlNameList", "^(input)");

                                    #region 获取javascript脚本中的内容将不再处理
                                    string scriptPattern = Global.SettingValue("scriptPattern", @"<script[^>]*?>(?<content>[\w\W]*?)</script>");
                                    MatchCollection matchScript = System.Text.RegularExpressions.Regex.Matches(html, scriptPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    List<Group> scriptGroups = new List<Group>();
                                    foreach (Match item in matchScript)
                                    {
                                        Group content = item.Groups["content"];
                                        if (content.Length > 0)
                                        {
                                            scriptGroups.Add(content);
                                        }
                                    }
                                    #endregion
                                    bool isNotSpeedUpFilter = Global.SettingValue("isEnableNotSpeedUpFilter", "true").ToBoolTry();
                                    Regex regexNotSpeedUp = null;
                                    if (isNotSpeedUpFilter)
                                    {
                                        // When the filter list is on, it replaces the control-name
                                        // check: regexNoSpeedUpControl is cleared and only
                                        // notSpeedUpFilter applies. The optional leading '/' also
                                        // covers closing tags.
                                        regexNoSpeedUpControl = "";
                                        string notFirstProccess = Global.SettingValue("notSpeedUpFilter", "div|span|div|li|h1|h2|h3|h4|h5|br|ul|body|html|title|head|table|th|td|form|input|select|option|textarea|iframe");
                                        regexNotSpeedUp = new Regex(@"^[/]?(" + notFirstProccess + @")", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                                    }
                                    foreach (Match itemR1 in matchsLevel1)
                                    {
                                        Group level1 = itemR1.Groups["level1"];
                                        string level1Value = level1.Value;
                                        bool isInScript = false;
                                        if (isNotSpeedUpFilter)
                                        {
                                            if (regexNotSpeedUp.IsMatch(level1Value))
                                            {
                                                continue;
                                            }
                                        }
                                        if (!regexNoSpeedUpControl.IsEmpty())
                                        {
                                            bool isNoSpeedUpControl = System.Text.RegularExpressions.Regex.IsMatch(level1Value, regexNoSpeedUpControl, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            if (isNoSpeedUpControl)
                                            {
                                                continue;
                                            }
                                        }
                                        #region 脚本中的内容不再处理
                                        foreach (Group item2 in scriptGroups)
                                        {
                                            // Strict bounds: a tag counts as inside a script only
                                            // if it starts after the script content starts and
                                            // ends before it ends.
                                            if (level1.Index > item2.Index && level1.Index + level1.Length < item2.Index + item2.Length)
                                            {
                                                isInScript = true;
                                                break;
                                            }
                                        }
                                        if (isInScript)
                                        {
                                            continue;
                                        }
                                        #endregion
                                        #region 提取下的键值对
                                        string regexSpeedUp = Global.SettingValue("regexSpeedUp", @"(?<keyname>[^'""\s;,=]+)=[""'\\]*(?<level2>[^'""\s;,]+)[""'\\]*");
                                        // SpeedUpMatches rewrites the key=value attributes of
                                        // level1Value in place. Only tags with at least one
                                        // rewritten value are queued. All tags are replaced
                                        // together after the loop, because the group positions
                                        // refer to html as it was before these edits.
                                        List<Group> matchsLevel2 = SpeedUpMatches(cacheFileType, speedUpFileTypeList, hostPath, hostname, ref level1Value, regexSpeedUp, false, false);
                                        if (matchsLevel2.Count > 0)
                                        {
                                            level1Groups.Add(level1);
                                            level1Values.Add(level1Value);
                                        }
                                        #endregion
                                    }
                                    Loger.d("2RebuildResponse用时" + (DateTime.Now - s).TotalMilliseconds);
                                    html = html.ReplaceGroups(level1Groups, level1Values);
                                    #region 处理css文件,带单引号的前后后可能有空格
                                    // Second pass: url(...) references in the page, skipping
                                    // script and textarea content. Only listed or cache-pattern
                                    // file types are rewritten.
                                    string regexRule2 = Global.SettingValue("regexSpeedUpCss", @"url\([""']?(?<level2>[^'"")]+)['""]?\)");
                                    SpeedUpMatches(cacheFileType, speedUpFileTypeList, hostPath, hostname, ref html, regexRule2, false, true);
                                    #endregion

                                    #region 提取可能的图片地址
                                    // Third pass: src of script and img tags and href of link
                                    // tags, with isAllFileTypes set so the type test is skipped.
                                    // Values rewritten earlier are skipped because they now
                                    // contain cacheSiteUrl or the marker.
                                    string imgPattern = Global.SettingValue("regexJsPicPattern", @"<script [^>]*src=[""'\\]*(?<level2>[^'""\s;,]+)[""'\s\\]*[^>]*>|<img[^>]* src=[""'\\]*(?<level2>[^'""\s;,\\+]+)[""'\s\\]*[^>]*>|<link [^>]*href=[""'\\]*(?<level2>[^'""\s;,]+)[""'\s\\]*[^>]*>");
                                    SpeedUpMatches(cacheFileType, speedUpFileTypeList, hostPath, hostname, ref html, imgPattern, true, true);
                                    #endregion
                                    // Puts an allowScriptAccess=always param before Flash movie
                                    // params. Only if that changed the length, and
                                    // isEnableFlashAllowScriptAccessRp is on, are sameDomain
                                    // settings blanked out.
                                    string fromFlashJs = Global.SettingValue("fromFlashJs", @"<param name=""movie""");
                                    string toFlashJs = Global.SettingValue("toFlashJs", @"<param name=""allowScriptAccess"" value=""always"" /> <param name=""movie""");
                                    int oldlength = html.Length;
                                    html = html.Replace(fromFlashJs, toFlashJs);
                                    if (html.Length != oldlength)
                                    {
                                        bool isEnableFlashAllowScriptAccessRp = Global.SettingValue("isEnableFlashAllowScriptAccessRp", "true").ToBoolTry();
                                        if (isEnableFlashAllowScriptAccessRp)
                                        {
                                            html = html.Replace(@"<param name=""allowScriptAccess"" value=""sameDomain"" />", " ");
                                            html = html.Replace(@"allowScriptAccess=""sameDomain""", " ");
                                        }
                                    }
                                    // A 200 status line is replaced by an HTTP/1.1 line plus
                                    // IsHtml, IsSpeedUp and a version header.
                                    // Access-Control-Allow-Origin: * is added when enabled and
                                    // absent. isHeaderExceptionProccessed then keeps the generic
                                    // header block below from replacing the line again; non-200
                                    // replies get none of this.
                                    string regexRule3 = @"(?<headers>^HTTP/1.\d 200 OK\r\n)";
                                    Match matchRebuildHeader = System.Text.RegularExpressions.Regex.Match(cacheFileHeader, regexRule3);
                                    if (matchRebuildHeader.Success)
                                    {
                                        string newFirstHeader = "HTTP/1.1 200 OK\r\nIsHtml: true\r\nIsSpeedUp: true\r\nSpeed-Up-By: service.example/l." + ExtFunction.FileKeyValueEx("clientVesionInfo", "", ".txt") + "\r\n";
                                        bool isEnableAccessControlAllowOrigin = Global.SettingValue("AccessControlAllowOriginIsEnable", "true").ToBoolTry();
                                        if (isEnableAccessControlAllowOrigin)//跨域访问的问题
                                        {
                                            if(!cacheFileHeader.Contains("Access-Control-Allow-Origin:"))
                                                newFirstHeader = newFirstHeader + "Access-Control-Allow-Origin: *\r\n";
                                        }
                                        cacheFileHeader = cacheFileHeader.ReplaceGroup(matchRebuildHeader.Groups["headers"], newFirstHeader);
                                        isHeaderExceptionProccessed = true;
                                    }
                                    #endregion
                                }
                            }
                            catch (Exception e)
                            {
                                Loger.e("服务器错误101",e);
                            }
                            #region 是服务器错误的话
                            try
                            {
                                // hasServerError lets the caller add configured text. The setting
                                // is split by InsertByPattern into a pattern with a 'key' group
                                // and its replacement.
                                if (hasServerError)//如果此时是服务器错误的话
                                {
                                    string serverErrorPattern = Global.SettingValue("errorPagePattern", @"(?<key></body>)!@#$%<hr><center>galdaza</center></body>");
                                    if (!serverErrorPattern.IsEmpty())
                                    {
                                        html = InsertByPattern(html, serverErrorPattern);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Loger.e("服务器错误5501",e);
                            }
                            #endregion
                        }
                        #endregion
                        // Counts inserted snippets and script tags. The total is reported in the
                        // IsSpeedUpCount header.
                        int speedUpCount = 0;
                        #region 插入快照信息
                        // Inserts are made only when rewriting changed the body length. A page
                        // where nothing was rewritten gets no snippets, ads or script.
                        if (htmlvalueBefor.Length != html.Length)
                        {
                            if (is_Rule)
                            {
                                try
                                {
                                    string snapshotTitle = Global.SettingValue("kuaiZhaoAd", @"(?<key><html)!@#$%<center><b>你查看的是nat123快照，你访问的网站已掉线，<u><a href='http://www.service.example' target='_blank'>点击这里了解更多</a></u></b></center><html");
                                    if (!snapshotTitle.IsEmpty())
                                    {
                                        // showAdIndex '-3' inserts the snapshot banner through
                                        // InsertByPattern. The same value selects no ad code
                                        // below, because -3 is out of range as an index.
                                        if (_configItem.showAdIndex == "-3")
                                        {
                                            html = InsertByPattern(html, snapshotTitle);
                                            speedUpCount++;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Loger.e("处理快照出错", e);
                                }
                                if (!adCodes.IsEmpty())
                                {
                                    string[] adCodeArray = adCodes.Split(new string[] { "^&*()" }, StringSplitOptions.None);
                                    try
                                    {
                                        // Ad codes are split on '^&*()'. '-1' inserts every code,
                                        // '-2' none, and any other value is a comma list of
                                        // indexes. Example: '0,2' with two codes inserts code 0
                                        // only, since 2 is out of range.
                                        if (_configItem.showAdIndex == "-1")
                                        {
                                            foreach (string item in adCodeArray)
                                            {
                                                html = InsertByPattern(html, item);
                                                speedUpCount++;
                                            }
                                        }
                                        else if (_configItem.showAdIndex == "-2")
                                        {
                                        }
                                        else
                                        {
                                            List<string> showAdIndexList = _configItem.showAdIndex.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                            List<int> showAdIndexIntLsit = showAdIndexList.Select(t => t.ToIntTry()).ToList();
                                            foreach (int item in showAdIndexIntLsit)
                                            {
                                                if (item >= 0 && item < adCodeArray.Length)
                                                {
                                                    var adCode = adCodeArray[item];
                                                    html = InsertByPattern(html, adCode);
                                                    speedUpCount++;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Loger.e("服务器错误102",e);
                                    }
                                }
                                #region 让截屏也有会员id
                                try
                                {
                                    bool isUseSingleMode = Global.SettingValue("isUseSingleMode", true.ToStringTry()).ToBoolTry();
                                    string singleModeMainPath = Global.SettingValue("singleModeMainPath", @"http://cachecompatibility.service.example/UsersCacheCompatibility.jsp");
                                    // snapshotInfos packs cacheSiteUrl, the config id,
                                    // showAdIndex, the insert count so far and the version, all
                                    // encoded by SimpleEncodeString. It becomes the infos query
                                    // value of the script URL.
                                    string snapshotInfos = UitilityFrameX.Tools.ByteDataConverter.Instance.SimpleEncodeString(cacheSiteUrl + "{split}" + _configItem.id + "`" + _configItem.showAdIndex + "`" + speedUpCount + "`" + NetComm.Biz.BizCommonFunction.version, 3);
                                    string singleScriptUrl = "";
                                    // The script is turned off by isUseSingleMode being false, or
                                    // by singleModeMainPath being empty or 'none'. A '?' or '&' is
                                    // appended so the infos and v parameters join the URL
                                    // correctly.
                                    if (isUseSingleMode && !singleModeMainPath.IsEmpty() && singleModeMainPath != "none")
                                    {
                                        if (!singleModeMainPath.Contains("?"))
                                        {
                                            singleModeMainPath = singleModeMainPath + "?";
                                        }
                                        else if (!singleModeMainPath.EndsWith("&"))
                                        {
                                            singleModeMainPath = singleModeMainPath + "&";
                                        }
                                        singleScriptUrl = singleModeMainPath + string.Format("infos={0}&v={1}", snapshotInfos, ExtFunction.FileKeyValueEx("clientVesionInfo", "", ".txt"));
                                        string newSingleScript = " \r\n<script src=\"" + singleScriptUrl + "\" type=\"text/javascript\"></script> ";
                                        string commentPattern = @"(?<aa><!--[\W\w]+-->)";
                                        // The script goes after '</title>'. Titles are taken in
                                        // order, and each is queued before it is tested; the loop
                                        // stops at the first one not inside a comment, and with
                                        // one title or no comments only the first is used. The
                                        // comment pattern is greedy, so it spans from the first
                                        // '<!--' to the last '-->'.
                                        MatchCollection titleMatches = System.Text.RegularExpressions.Regex.Matches(html, @"(?<key><\s*/\s*title\s*>)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                        MatchCollection commentMatches = System.Text.RegularExpressions.Regex.Matches(html, commentPattern);
                                        List<Group> titleGroups = new List<Group>();
                                        List<string> titleValues = new List<string>();
                                        foreach (Match item in titleMatches)
                                        {
                                            bool isInComment = false;
                                            titleGroups.Add(item.Groups["key"]);
                                            titleValues.Add(item.Groups["key"].Value + newSingleScript);
                                            speedUpCount++;
                                            if (titleMatches.Count <= 1 || !(commentMatches.Count > 0))
                                            {
                                                isInComment = false;
                                            }
                                            else
                                            {
                                                Group titleGroup = item.Groups["key"];
                                                foreach (Match commentMatch in commentMatches)
                                                {
                                                    if (titleGroup.Index > commentMatch.Index && titleGroup.Index + titleGroup.Length < commentMatch.Index + commentMatch.Length)
                                                    {
                                                        isInComment = true;
                                                    }
                                                }
                                            }
                                            if (!isInComment)
                                            {
                                                break;//title不在注释中就不再继续
                                            }
                                        }

                                        if (titleGroups.Count > 0)
                                        {
                                            html = html.ReplaceGroups(titleGroups, titleValues);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Loger.e("服务器错误103", e);
                                }
                                #endregion
                            }
                            // Runs after the earlier status-line rewrite, whose new line still
                            // matches this pattern. IsSpeedUpCount is therefore inserted directly
                            // after that line.
                            string countHeaderPattern = @"(?<headers>^HTTP/1.\d 200 OK\r\n)";
                            Match countHeaderMatch = System.Text.RegularExpressions.Regex.Match(cacheFileHeader, countHeaderPattern);
                            if (countHeaderMatch.Success)
                            {
                                string countHeader = "HTTP/1.1 200 OK\r\nIsSpeedUpCount: " + speedUpCount + "\r\n";
                                cacheFileHeader = cacheFileHeader.ReplaceGroup(countHeaderMatch.Groups["headers"], countHeader);
                            }
                        }
                        #endregion
                    }
                }
                #endregion
                try
                {
                    // A CSS reply gets only the url() pass, without skipping script content.
                    if (mss.isCss && mss.isEncodingKnown)
                    {
                        bool isEnableCssSpeedUp = Global.SettingValue("isEnableCssSpeedUp", "true").ToBoolTry();
                        if (isEnableCssSpeedUp)
                        {
                            string cssPatterns = Global.SettingValue("regexSpeedUpCss", @"url\([""']?(?<level2>[^'"")]+)['""]?\)");
                            List<Group> cssMonitors = SpeedUpMatches(cacheFileType, speedUpFileTypeList, hostPath, hostname, ref html, cssPatterns, false, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Loger.e("css加速出错",e);
                }
                byte[] bodyBytes = mss.responseBodyBytes;
                #region 将内容进行字节化
                if (is_Rule || mss.isCss)
                {
                    #region 将可加速的替换后的内容转换成字节流
                    // Re-encoding is triggered only by a change in text length. Otherwise the body
                    // bytes as received are kept.
                    if (htmlvalueBefor.Length != html.Length) //如果有变化
                    {
                        bodyBytes = mss.responseEncoding.GetBytes(html);
                    }
                    else
                    {
                        Loger.d("内容没有变化");
                    }
                    #endregion
                }
                #endregion
                // A chunked body is unwrapped into one payload. The trailing terminator is cut
                // from bodyBytes, then everything up to and including the first CRLF, which is the
                // first chunk-size line.
                if (mss.isChunked)
                {
                    mss.hasChunkedBody = true;
                    string chunkHeadPattern = @"^(?<length>[0-9A-F]+\r\n)";
                    Match lengthMatch = System.Text.RegularExpressions.Regex.Match(html, chunkHeadPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (lengthMatch.Success)
                    {
                        html = html.ReplaceGroup(lengthMatch.Groups["length"], "");
                    }
                    string lastChunkPattern = @"(?<length>0\r\n\r\n)$";
                    Match lastChunk = System.Text.RegularExpressions.Regex.Match(html, lastChunkPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (lastChunk.Success)
                    {
                        html = html.ReplaceGroup(lastChunk.Groups["length"], "");
                        bodyBytes = NetComm.ByteLib.ByteHelper.Instance.RemoveEnds(bodyBytes, NetComm.ByteLib.StaticByteText.Instance.GetByName("\r\n0\r\n\r\n"));
                    }
                    int indexCrlf = NetComm.ByteLib.ByteHelper.Instance.IndexOf(bodyBytes, NetComm.ByteLib.StaticByteText.Instance.GetByName("\r\n"));
                    bodyBytes = NetComm.ByteLib.ByteHelper.Instance.RemoveStartEnd(bodyBytes, 0, indexCrlf + 2);
                }

                #region 如果是含有gzip的头部
                // Compresses when client compression is on, the browser accepts gzip and the type
                // allows it, or whenever the upstream reply was gzip, since its body was
                // decompressed in AnalyseResponse. Bodies under minClientCompressBytesCount (100
                // by default) stay plain. Content-Encoding is added only if absent.
                if ((isCompress && mss.acceptsGzip && isCompress_Rule) || mss.isGzip)
                {
                    #region 新的网络判断法,提高网速
                    if (bodyBytes.Length >= Global.SettingValue("minClientCompressBytesCount","100").ToIntTry())
                    {
                        bodyBytes = Melmeza.UitilityFrame.Tools.ByteSerial.Compress(bodyBytes);
                        string gzipHeader = "Content-Encoding: gzip";
                        if (!(cacheFileHeader.Contains("Content-Encoding:")))
                        {
                            cacheFileHeader = cacheFileHeader + "\r\n" + gzipHeader;
                        }
                    }
                    else
                    {
                        Loger.d("内容过小不压缩" + bodyBytes.Length);
                    }
                    #endregion
                }
                #endregion
                // If a Content-Length header exists it is set to the final body length. Example: a
                // 300-byte compressed body gives 'Content-Length: 300'.
                int bodyLength = bodyBytes.Length;
                string contentLengthPattern = "Content-Length: (?<length>\\d+)";
                Match contentLengthMatch = System.Text.RegularExpressions.Regex.Match(cacheFileHeader, contentLengthPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                #region 重建响应头并返回负载数据
                if (contentLengthMatch.Success)
                {
                    cacheFileHeader = cacheFileHeader.ReplaceGroup(contentLengthMatch.Groups["length"], bodyLength.ToString());
                }
                cacheFileHeader = cacheFileHeader + "\r\n\r\n";
                // For a chunked reply, the blank line is followed by the body length in hex as the
                // only chunk size; 300 bytes gives '12c'. A fixed seven-byte trailer is appended
                // after the body below.
                if (mss.isChunked)
                {
                    string chunkLength = System.Convert.ToString(bodyLength, 16);
                    cacheFileHeader = cacheFileHeader + chunkLength + "\r\n";
                }

                try
                {
                    // A 200 reply that did not get the speed-up status line gets a line with
                    // IsHtml and IsSpeedUp set to false. This happens when
                    // headerCheckAndInsertConfig is on (the default).
                    if (isHeaderExceptionProccessed == false)
                    {
                        bool headerCheckAndInsertConfig = Global.SettingValue("headerCheckAndInsertConfig", "true").ToBoolTry();
                        if (headerCheckAndInsertConfig)//是否插入检查header的配置项
                        {
                            string regexRule3 = @"(?<headers>^HTTP/1.\d 200 OK\r\n)";
                            Match matchRebuildHeader = System.Text.RegularExpressions.Regex.Match(cacheFileHeader, regexRule3);
                            if (matchRebuildHeader.Success)
                            {
                                string newFirstHeader = "HTTP/1.1 200 OK\r\nIsHtml: false\r\nIsSpeedUp: false\r\nProxy-By: service.example/a." + ExtFunction.FileKeyValueEx("clientVesionInfo","",".txt")+ "\r\n";
                                bool isEnableAccessControlAllowOrigin = Global.SettingValue("AccessControlAllowOriginIsEnable", "true").ToBoolTry();
                                if (isEnableAccessControlAllowOrigin)//跨域访问的问题
                                {
                                    if (!cacheFileHeader.Contains("Access-Control-Allow-Origin:"))
                                        newFirstHeader = newFirstHeader + "Access-Control-Allow-Origin: *\r\n";
                                }
                                cacheFileHeader = cacheFileHeader.ReplaceGroup(matchRebuildHeader.Groups["headers"], newFirstHeader);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Loger.e("处理headerCheckAndInsertConfig头出错",e);
                }
                byte[] headerBytes = Encoding.UTF8.GetBytes(cacheFileHeader);
                byte[] resBytes = NetComm.ByteLib.ByteHelper.Instance.Concat(headerBytes, bodyBytes);
                if (mss.isChunked)
                {
                    resBytes = NetComm.ByteLib.ByteHelper.Instance.Concat(resBytes, new byte[7] { 13, 10, 48, 13, 10, 13, 10 });
                }
                inBuff = resBytes;

                // A downloadable reply is sent exactly as received, and the rebuilt bytes are
                // discarded.
                if (mss.hasContentDisposition)
                {
                    inBuff = responseBytes;//直接下载的文件使用原来的内容
                }
                // Receives the rebuilt header text, so Set-Cookie lines added above are recorded
                // together with the upstream ones.
                UpdateCookieForResponse(cacheFileHeader, is_Rule);
                #endregion
            }
            catch (Exception e)
            {
                Loger.e("RebuildResponse出错",e);
            }
        }
        #endregion
        /// <summary>
        /// 用于自定义cookie以保证取得不同的本地缓存数据
        /// </summary>
        /// <param name="responseHeader"></param>
        /// <param name="isRule"></param>
        private void UpdateCookieForResponse(string responseHeader, bool isRule)
        {
            try
            {
                // Both updates run under the shared lock. When is80WebServer is false and
                // isProccessIpCookie is on, each 'Set-Cookie: name=value' goes into the per-ID
                // response map, with later values replacing earlier ones. This happens only if a
                // request cookie was saved for the ID.
                lock (cookieHash)
                {
                    if (!_configItem.is80WebServer)
                    {
                        bool isProccessIpCookie = Global.SettingValue("isProccessIpCookie", "true").ToBoolTry();
                        if (isProccessIpCookie && dicCookieMcRequest.ContainsKey(cookieID))
                        {
                            // The pattern needs a CRLF before Set-Cookie and ends the value at
                            // ';', ',' or whitespace, so attributes such as Path are not stored.
                            string dicCookieMcResponseStrPattern = @"\r\nSet-Cookie:[\s]*(?<key>[^=,;\r\n\s]+)=(?<value>[^=,;\r\n\s]+)";
                            MatchCollection match = System.Text.RegularExpressions.Regex.Matches(responseHeader, dicCookieMcResponseStrPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (match.Count >= 0)
                            {
                                if (dicCookieMcResponse.ContainsKey(cookieID) == false)
                                {
                                    dicCookieMcResponse.Add(cookieID, new Dictionary<string, string>());
                                }
                                Dictionary<string, string> responseCookies = dicCookieMcResponse[cookieID];
                                foreach (Match item in match)
                                {
                                    string key = item.Groups["key"].Value;
                                    string value = item.Groups["value"].Value;
                                    if (responseCookies.ContainsKey(key) == false)
                                    {
                                        responseCookies.Add(key, "");
                                    }
                                    responseCookies[key] = value;
                                }
                            }
                        }

                    }
                    // When isProccessHtmlSetCookie is on, Set-Cookie values are merged into the
                    // saved Cookie text. An existing name has its value replaced, and a new name
                    // is appended after ';'. Example: saved 'a=1' with Set-Cookie a=2 and b=3
                    // gives 'a=2; b=3'.
                    bool isProccessHtmlSetCookie = Global.SettingValue("isProccessHtmlSetCookie", "true").ToBoolTry();
                    if(isProccessHtmlSetCookie && dicCookieMcRequest.ContainsKey(cookieID))
                    {
                        string requestCookies = dicCookieMcRequest[cookieID];
                        string dicCookieMcResponseStrPattern = @"\r\nSet-Cookie:[\s]*(?<key>[^=,;\r\n\s]+)=(?<value>[^=,;\r\n\s]+)";
                        MatchCollection match = System.Text.RegularExpressions.Regex.Matches(responseHeader, dicCookieMcResponseStrPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Count >= 0)
                        {
                            string keyPatternFormat = @"(?<key>{0})=(?<value>[^=,;\r\n]+)";
                            foreach (Match item in match)
                            {
                                string key = item.Groups["key"].Value;
                                string value = item.Groups["value"].Value;

                                Match keyMatch = System.Text.RegularExpressions.Regex.Match(requestCookies, string.Format(keyPatternFormat, key), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (keyMatch.Success)
                                {
                                    requestCookies = requestCookies.ReplaceGroup(keyMatch.Groups["value"], value);
                                }
                                else
                                {
                                    if (!requestCookies.IsEmpty())
                                    {
                                        requestCookies += ";";
                                    }
                                    requestCookies += string.Format(" {0}={1}", key, value);
                                }
                            }
                            if (requestCookies != dicCookieMcRequest[cookieID])
                            {
                                Loger.d(string.Format("修改cookie{0}为{1}", dicCookieMcRequest[cookieID], requestCookies));
                                dicCookieMcRequest[cookieID] = requestCookies;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Loger.e("UpdateCookieForResponse出错",e);
            }
        }
        /// <summary>
        /// Applies a rule of the form 'regex!@#$%text' whose regex contains a 'key' group. The
        /// first match's group is replaced by the text, or the text is appended after it when
        /// needInsert is true. A rule without exactly one separator, or with no match, leaves html
        /// unchanged. Example: '(?&lt;key&gt;&lt;/body&gt;)!@#$%&lt;hr&gt;&lt;/body&gt;' replaces
        /// the first '&lt;/body&gt;'.
        /// </summary>
        private static string InsertByPattern(string html, string snapshotTitle,bool needInsert= false)
        {
            string[] snapshotTitles = snapshotTitle.Split(new string[] { "!@#$%" }, StringSplitOptions.None);
            if (snapshotTitles.Length == 2)//拆分成正则模式和需要插入的内容
            {
                Match match = System.Text.RegularExpressions.Regex.Match(html, snapshotTitles[0], System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    if (!needInsert)//如果要替换的话
                        html = html.ReplaceGroup(match.Groups["key"], snapshotTitles[1]);
                    else//需要插入
                    {
                        html = html.ReplaceGroup(match.Groups["key"], match.Groups["key"].Value + snapshotTitles[1]);
                    }
                }
            }
            return html;
        }
        #region 加速与css内的代码
        /// <summary>
        /// Finds every 'level2' group of the regex in txtResult, drops values that must not be
        /// redirected, and rewrites the rest with BuildSpeedUpUrl. All replacements are applied to
        /// txtResult at once, and the rewritten groups are returned. Group positions refer to the
        /// text as it was on entry.
        /// </summary>
        private List<Group> SpeedUpMatches(string cacheFileTypePattern, List<string> fileTypeList, string hostPath, string hostname, ref string txtResult, string regex, bool isAllFileTypes = false, bool isSkipScriptContent = false)
        {
            List<Group> scriptGroups = null;
            // Filter defaults: the key name 'title' is never rewritten, one banner file pattern is
            // excluded, 'data:' values are left alone, and values shorter than four characters are
            // skipped.
            string regexNoSpeedUp = Global.SettingValue("regexNoSpeedUpKeyNameList", "^(title)$");
            string regexNoSpeedUp2 = "";
            regexNoSpeedUp2 = Global.SettingValue("regexNoSpeedUpFileNameList2", @"(/inc/banner/banner\d\.jpg)$");
            string patternNoSpeedUp3 = Global.SettingValue("patternNoSpeedUpFileNameListHeader", "^(data:)");
            int speedUpMinLength = Global.SettingValue("speedUpMinLength", "4").ToIntTry();
            bool isSpeedUpWithNoHttp = Global.SettingValue("speedUpWithHasNoHttp", "true").ToBoolTry();
            if (isSkipScriptContent)
            {
                scriptGroups = new List<Group>();
                // The default content pattern covers script and textarea. Only non-empty content
                // is recorded.
                string scriptPattern = Global.SettingValue("scriptPattern", @"<(script|textarea)[^>]*?>(?<content>[\w\W]*?)</(script|textarea)>");
                MatchCollection matchScript1 = System.Text.RegularExpressions.Regex.Matches(txtResult, scriptPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (Match item in matchScript1)
                {
                    Group content = item.Groups["content"];
                    if (content.Length > 0)
                    {
                        scriptGroups.Add(content);
                    }
                }
            }

            MatchCollection matchs = System.Text.RegularExpressions.Regex.Matches(txtResult, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            List<Group> groupList = new List<Group>();
            List<string> newStrList = new List<string>();

            for (int i = 0; i < matchs.Count; i++)
            {
                Group level2 = matchs[i].Groups["level2"];
                string tagValue = level2.Value;

                if (tagValue.Length < speedUpMinLength)
                {
                    Loger.d("路径以长度太短");
                    continue;
                }
                if (!isSpeedUpWithNoHttp)
                {
                    if (tagValue.StartsWith("//"))
                    {
                        Loger.d("路径以//开始");
                        continue;
                    }
                }
                // Values that already contain cacheSiteUrl or the marker are left alone. If
                // cacheSiteUrl itself contains the host name, nothing in this call is rewritten.
                if(tagValue.Contains(cacheSiteUrl))
                {
                    Loger.d("路径已包含");
                    continue;
                }
                else if (cacheSiteUrl.Contains(hostname))
                {
                    Loger.d("本请求已是ip");
                    continue;
                }
                else if (tagValue.Contains(nat123CacheFolder))
                {
                    continue;//已是缓存路径
                }
                if (isSkipScriptContent && scriptGroups != null && scriptGroups.Count > 0)//脚本中的内容不加速
                {
                    bool isInScript = false;
                    Group contentGp = level2;
                    foreach (Group item in scriptGroups)
                    {
                        if (contentGp.Index > item.Index && contentGp.Index + contentGp.Length < item.Index + item.Length)
                        {
                            isInScript = true;
                            break;
                        }
                    }
                    if (isInScript)
                    {
                        continue;
                    }
                }
                // keyname exists only in key=value patterns. For the url() and tag patterns it is
                // empty and does not match the default '^(title)$'.
                Group keyname = matchs[i].Groups["keyname"];
                string tagkey = keyname.Value;

                if (System.Text.RegularExpressions.Regex.IsMatch(tagkey, regexNoSpeedUp, System.Text.RegularExpressions.RegexOptions.IgnoreCase))//不需要被加速的字段名
                {
                    continue;
                }
                if (!regexNoSpeedUp2.IsEmpty() && System.Text.RegularExpressions.Regex.IsMatch(tagValue, regexNoSpeedUp2))//不需要被加速的文件名
                {
                    continue;
                }
                if (!patternNoSpeedUp3.IsEmpty() && System.Text.RegularExpressions.Regex.IsMatch(tagValue, patternNoSpeedUp3))//不需要被加速的非网站跳转
                {
                    continue;
                }
                string type = "";

                #region 修正文件路径中的点所在位置
                // The type starts at the last dot, moved before the '?' when that dot lies in the
                // query. The substring is not cut at the '?'. Example: 'a.png?x=1.2' moves the dot
                // from 9 to 1, giving '.png?x=1.2', which the default cache pattern accepts.
                int lastIndexPoint = tagValue.LastIndexOf(".");
                try
                {
                    int questionIndex = tagValue.IndexOf("?");
                    if (questionIndex > 0 && lastIndexPoint > questionIndex)//问号出现后的点不算文件类型
                    {
                        for (int i11 = questionIndex - 1; i11 > 0; i11--)
                        {
                            if (tagValue[i11] == '.')
                            {
                                lastIndexPoint = i11;//问号出现前的最后那个点
                                break;//找到第一个点就不再寻找
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Loger.e("修正文件路径中的点所在位置出错",e);
                }
                #endregion

                if (lastIndexPoint > 0)
                {
                    type = tagValue.Substring(lastIndexPoint);
                }
                else
                {
                    // With no dot above index 0 the type is 'head', which is not in the default
                    // lists.
                    type = "head";
                }
                // A value is kept when its type is listed exactly, matches the cache pattern, or
                // isAllFileTypes is set. The IsEmpty test is needed because an empty pattern
                // matches every string.
                if (!fileTypeList.Contains(type) && (!System.Text.RegularExpressions.Regex.IsMatch(type, cacheFileTypePattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase) || cacheFileTypePattern.IsEmpty()) && !isAllFileTypes)
                {
                    continue;
                }

                tagValue = BuildSpeedUpUrl(hostPath, hostname, tagValue);

                groupList.Add(level2);
                newStrList.Add( tagValue );
            }
            #region 替换文件以实现加速
            txtResult = txtResult.ReplaceGroups(groupList, newStrList);
            #endregion
            return groupList;
        }

        private string BuildSpeedUpUrl(string hostPath, string hostname, string tagValue)
        {
            // A single leading slash marks a root-relative path: '/img/a.png' becomes cacheSiteUrl
            // + '/img/a.png'. A leading '//' is protocol-relative and is handled below.
            if (tagValue.Length > 2 && tagValue[0] == '/' && tagValue[1] != '/')
            {
                tagValue = cacheSiteUrl + tagValue;
            }
            else
            {
                if (!tagValue.StartsWith("http://") && !tagValue.StartsWith("https://") && !tagValue.StartsWith("//"))
                {
                    if (System.ExtFunction.IsEmpty(this.hostPathForRelative))
                    {
                        hostPathForRelative = cacheSiteUrl.TrimEnd(new char[] { '/' });
                        countForRelative = hostPathForRelative.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length - 5;
                        if (countForRelative <= 0)
                        {
                            countForRelative = 0;
                        }
                    }
                    if (!tagValue.StartsWith("../"))
                    {

                        if (!System.ExtFunction.IsEmpty(hostPath))
                        {
                            // Example: hostPath '/news' with 'img/a.png' gives hostPathForRelative
                            // + '/news/img/a.png'.
                            tagValue = hostPath.TrimEnd(new char[] { '/' }) + "/" + tagValue;
                        }
                        tagValue = hostPathForRelative + "/" + tagValue.TrimStart(new char[] { '/' });
                    }
                    else
                    {
                        #region 处理返回上一级目录
                        try
                        {
                            // Leading '../' steps beyond the available levels (hostPath depth plus
                            // countForRelative) are dropped. Example: hostPath '/a',
                            // countForRelative 0 and '../../x.png' give 2 steps against 1 level,
                            // so one '../' is removed and the result is hostPathForRelative +
                            // '/a/../x.png'.
                            int pathLength1 = 0;//页面地址包含的目录数目
                            int pathLength2 = 0;//可返回的目录总数
                            if (!System.ExtFunction.IsEmpty(hostPath))
                            {
                                pathLength1 = hostPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                            }
                            pathLength2 = countForRelative + pathLength1;
                            int count = 0;
                            for (int i = 0; i < tagValue.Length;)
                            {
                                string a = tagValue.Substring(i);
                                if (a.StartsWith("../"))
                                {
                                    count++;
                                    i = i + 3;//../占用的字符串长度
                                }
                                else
                                {
                                    break;
                                }
                            }
                            int reminder = count - pathLength2;
                            if (reminder > 0)
                            {
                                tagValue = tagValue.Remove(0, 3 * reminder);
                            }
                        }
                        catch (Exception e)
                        {
                            Loger.e("处理html返回上一级目录出错",e);
                        }
                        #endregion
                        if (!System.ExtFunction.IsEmpty(hostPath))
                        {
                            tagValue = hostPath.TrimEnd(new char[] { '/' }) + "/" + tagValue;
                        }
                        tagValue = hostPathForRelative + "/" + tagValue.TrimStart(new char[] { '/' });
                    }
                }
                else
                {
                    string replaceDomainPatten1 = @"(?<hostName1>http://[^/]+)/.+";
                    Match replaceDomainMath1 = System.Text.RegularExpressions.Regex.Match(tagValue, replaceDomainPatten1, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (replaceDomainMath1.Success)
                    {
                        string hostPrefix = replaceDomainMath1.Groups["hostName1"].Value;
                        if (hostPrefix.EndsWith(":80"))
                        {
                            hostPrefix = hostPrefix.Remove(hostPrefix.Length - 3);
                        }
                        if (hostPrefix.ToLower() == ("http://" + hostname.ToLower()))
                        {
                            tagValue = tagValue.ReplaceGroup(replaceDomainMath1.Groups["hostName1"], cacheSiteUrl);
                        }
                    }
                    else
                    {
                        // The same test for protocol-relative '//host/...' values, allowing
                        // leading whitespace.
                        string replaceDomainPatten2 = @"^[\s]*(?<hostName1>//[^/]+)/.+";
                        Match replaceDomainMath2 = System.Text.RegularExpressions.Regex.Match(tagValue, replaceDomainPatten2, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (replaceDomainMath2.Success)
                        {
                            string hostPrefix = replaceDomainMath2.Groups["hostName1"].Value;
                            if (hostPrefix.EndsWith(":80"))
                            {
                                hostPrefix = hostPrefix.Remove(hostPrefix.Length - 3);
                            }
                            if (hostPrefix.ToLower() == ("//" + hostname.ToLower()))
                            {
                                tagValue = tagValue.ReplaceGroup(replaceDomainMath2.Groups["hostName1"], cacheSiteUrl);
                            }
                        }
                    }
                }
            }
            // Every value, rewritten or not, passes through ApplySpeedUpPartion by reference
            // before it is returned.
            ST<SpeedUpHelper>.Obj.ApplySpeedUpPartion(ref tagValue, tagValue);
            return tagValue;
        }
        #endregion
    }
}
