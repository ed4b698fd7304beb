/*
 * Sits between incoming HTTP requests and a local port-80 service, holding request frames until a
 * whole request has arrived and response frames until the response is complete, so an
 * HttpCacheProcessor can analyse and rewrite each one before it moves on. CacheStart takes the
 * inbound side: it buffers frames and, once the request is complete, replaces the caller's buffer
 * with the rebuilt request. CacheSaveBytes takes the return side: it accumulates frames and may
 * swap a 200 response for a generated redirect, pass large or listed files through as they are, or
 * rebuild complete 200 OK and error responses. CacheEnd forces out a held response and runs for
 * each request frame that passes the site filters. For both entry points, true tells the caller to
 * hold the current frame, and false tells it to send data, which may have been replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using NetComm;
using NetComm.ByteLib;
using NetComm.Cache;
using NetComm.PureTcp;
using NetCommClient.VirtualDriver;

namespace NetCommClient
{
    /// <summary>
    /// 加速内网穿透新的处理封装器
    /// </summary>
    class SpeedUpCacheHandler
    {
        /// <summary>
        /// Set when a request line matches and cleared once the response is sent, redirected or
        /// given up. While it is set, later request frames keep buffering and response frames are
        /// accumulated.
        /// </summary>
        private bool isProcessing = false;//是否处理输入数据
        private HttpMessageInfo messageInfo = null;
        /// <summary>
        /// Incremented once per matched request line; it only labels the debug text built in
        /// BufferString.
        /// </summary>
        int requestCount = 0;
        InPureClientUser clientUser;
        HttpCacheProcessor headerClient;
        private string requestPath = "";//访问的路径
        private string pathExtension = "";//访问路径的后辍名
        private string visitHost;//访问用的域名
        private ConfigItem configItem;//请求时获取到的配置项
        /// <summary>
        /// Once true, later frames skip the GET/POST prefix check, so body frames of a request
        /// split over several TCP frames are still accepted and appended. It is cleared when a site
        /// filter rejects the request or when the buffer passes 51200 bytes.
        /// </summary>
        private bool isHttpRequest = false;
        private string redirectPath = "";
        /// <summary>
        /// Keeps the header from being analysed again while further body frames of the same request
        /// arrive. It is reset after the request is released.
        /// </summary>
        private bool isHeaderParsed = false;
        /// <summary>
        /// Request frames gathered until the request is complete. requestBytes holds the same data
        /// flattened and is the buffer that gets checked and rebuilt.
        /// </summary>
        List<byte[]> requestChunks = new List<byte[]>();
        List<byte> requestBytes = new List<byte>();
        /// <summary>
        /// Makes the header and content-type redirect checks run once per request, on the first
        /// response frame whose accumulated bytes contain the blank line ending the header. File
        /// requests are checked on every frame regardless.
        /// </summary>
        private bool isHeaderChecked = false;
        /// <summary>
        /// Entry point for request frames. Any exception while decoding or processing is logged and
        /// reported as false, so the caller sends the frame as it is.
        /// </summary>
        public bool CacheStart(ConfigItem config, ref byte[] data, InPureClientUser user)
        {
            try
            {
                // The whole frame is decoded as UTF-8 only so the request-line regex can run on
                // it. Binary body frames decode lossily, but only a leading request line is ever
                // read from this text.
                string text = Encoding.UTF8.GetString(data);
                return ProcessRequest(config, text, user, ref data);
            }
            catch (Exception ex)
            {
                Loger.e("CacheStart处理数据出错", ex);
                return false;
            }
        }

        /// <summary>
        /// 缓存数据的入口函数，如果返回true表示已经处理,否则返回false
        /// </summary>
        /// <param name="text">请求数据的文本</param>
        /// <returns></returns>
        private bool ProcessRequest(ConfigItem config, string text, InPureClientUser user, ref byte[] data)
        {
            // The outport comparison is an exact string match, so a port written any other way
            // than "80" is not handled.
            if (config.outport != "80") return false;//本地是80端口才进行加速
            //判断域名是否有效
            string enableSpeedUpWebSite = Global.SettingValue("enableSpeedUpWebSite", "ALL");
            if (enableSpeedUpWebSite != "ALL")
            {
                if (!enableSpeedUpWebSite.Contains(config.visitSiteName))
                {
                    isProcessing = false;
                    isHttpRequest = false;
                    return false;
                }
            }
            string disableSpeedUpWebSite = Global.SettingValue("disableSpeedUpWebSite", "");
            // The disable list is applied after the enable list and uses the same substring test,
            // so a site listed in both is rejected.
            if (!disableSpeedUpWebSite.IsEmpty()) if (disableSpeedUpWebSite.Contains(config.visitSiteName))
                {
                    isProcessing = false;
                    isHttpRequest = false;
                    return false;
                }
            // Stored before the method check so that CacheSaveBytes and IsWebServerAddress read
            // the configuration of the latest request.
            this.configItem = config;
            //判断不是http请求不拦截
            //要是下一次不需要判断请求头了也要判断请求头是否存在了
            if (!isHttpRequest)
            {
                // Only the first frame of a request must start with "GET " or "POST ". Other
                // methods and non-HTTP traffic return false here and pass through without touching
                // any state.
                if (config == null)
                {
                    return false;
                }

                //判断请求头是否匹配
                if ((!ByteHelper.Instance.IsStartWith(data, StaticByteText.Instance.GetByName("GET ", null, false))) &&
                    (!ByteHelper.Instance.IsStartWith(data, StaticByteText.Instance.GetByName("POST ", null, false)))
                    )
                {
                    return false;
                }
            }
            isHttpRequest = true;
            // Each new request frame re-enables the one-time header check that CacheSaveBytes runs
            // on the response.
            isHeaderChecked = false;
            //发送第一个数据时执行初始化 
            BufferString(text, "请求开始");
            bool retRet = false;
            // Frames are appended in arrival order. info is rebuilt from all of them on every
            // call, so the completeness test always sees the whole request so far.
            requestChunks.Add(data);
            requestBytes.AddRange(data);
            byte[] info = requestBytes.ToArray();
            try
            {
                // The following call to CacheEnd pushes out, through this user, any response still
                // held for the previous request before the new frame is buffered.
                clientUser = user;
                //requestPath其实应该已经在text中的，但是考虑到数据可能会分散到多个TCP帧，
                //所以当数据帧的类型为头部时即进行初始化，传入可以访问的域名
                clientUser.SendToServer(CacheEnd());
                

                visitHost = config.visitSiteName;
                // Runs only on the current frame's text. For "GET /img/a.png HTTP/1.1" the url
                // group is "/img/a.png". Continuation frames don't match, so they keep the path,
                // extension and header client of the first frame.
                string reg = @"^(GET|POST)\s{1}(?<url>\S+)\s{1}HTTP";
                Match m = Regex.Match(text, reg, RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    requestPath = m.Groups["url"].Value;
                    Loger.d(config.visitSiteName + "访问路径:" + requestPath);
                    int dotIndex = requestPath.LastIndexOf(".");
                    // "/img/a.png" gives ".png". "/index" has no dot and gives "head". The last
                    // dot anywhere in the path counts, query included, so "/a?v=1.2" gives ".2".
                    if (dotIndex > 0) pathExtension = requestPath.Substring(dotIndex); else pathExtension = "head";
                    this.isProcessing = true;
                    

                    // Starting a new request discards any response bytes still held and gives the
                    // request a fresh HttpCacheProcessor.
                    requestCount++;
                    cachedChunks = new List<byte[]>();
                    cachedBytes = new List<byte>();
                    
                    //初始化HEADCLIENT
                    headerClient=new HttpCacheProcessor(config);
                }else Loger.d("不匹配:"+text);
                if(isProcessing)
                {
                    //查找数据的结尾 检查数据是不是完整
                    int posEnd=ByteHelper.Instance.IndexOf(info, StaticByteText.Instance.GetByName("\r\n\r\n", null, false), 0);
                    // posEnd is the index of the blank line ending the header, and the body
                    // received so far is info.Length - posEnd - 4 bytes. For example, a blank line
                    // at index 300 in 450 bytes leaves 146 body bytes: a request body length of
                    // 200 keeps holding, while 146 or less completes. When no blank line is found
                    // yet, the frame is held.
                    if(posEnd<=0)
                    {
                        retRet=true; 
                        
                    }else
                    {
                        // The header is parsed only once per buffered request so that
                        // messageInfo.requestContentLength stays fixed while later frames arrive.
                        if (!isHeaderParsed)
                        {
                            headerClient.analyseRequest(ref info);
                            messageInfo = headerClient.mss;
                            isHeaderParsed = true;
                        }
                        //如果收到的数据长度大于这个长度说明收到数据体就不再接收了
                        if (info.Length - posEnd-4 < messageInfo.requestContentLength) { retRet = true; }
                        else { Loger.d("已完整:" + text); retRet = false;}
                    }
                    
                }
            }
            catch(Exception ex)
            {
                // A failure leaves retRet false, so the frames gathered so far are released
                // through the rebuild step below.
                Loger.e("处理缓存出错", ex);
            }
            // Past 51200 bytes (50 KiB) buffering stops. Clearing isHttpRequest and isProcessing
            // means the next frame must start with GET or POST again to be handled.
            if (info.Length > 51200)
            {
                retRet = false;//如果大于这么多了那么直接返回false
                isProcessing = false;
                isHttpRequest = false;
                Loger.d("大文件直接发送到内网服务器");
            }
            if (retRet)
            {
                // true tells the caller to hold this frame because it is now part of requestBytes.
                return retRet;
            }
            else
            {
                //分析头部
                // Without a matched request line there is no header client: the frames pass as
                // they are.
                if (headerClient != null)
                {
                    // The complete buffer is analysed again so that messageInfo reflects the whole
                    // request, and it is then rewritten in place by RebuildRequest.
                    headerClient.analyseRequest(ref info);
                    messageInfo = headerClient.mss;
                    headerClient.RebuildRequest(ref info);
                }

                // The caller's buffer is replaced with every gathered frame, so the held frames go
                // out together as one block.
                data = info;
                Loger.d(Global.GetString(data));
                // The buffers and the parse flag are reset here, so the next request begins empty.
                // isProcessing stays set, so its response is still collected.
                requestChunks = new List<byte[]>();
                requestBytes = new List<byte>();
                isHeaderParsed = false;
            }
            return retRet;
        }
       
        /// <summary>
        /// 保存数据到缓存
        /// </summary>
        /// <returns></returns>
        public bool CacheSaveBytes(ref byte[] data,bool isForce=false)
        {
            // Returns true to hold the response frame while more is expected, and false to send
            // data. On false, data may be the current frame, a generated redirect, or everything
            // accumulated, rebuilt or not. With isForce, whatever is held is sent even when it
            // looks incomplete.
            try
            {
                // Only builds debug text; it has no effect on the result.
                BufferByte(data, "数据");
                // A response that arrives before any request was fully analysed passes through
                // untouched.
                if (messageInfo == null) { Loger.d("ae未初始化"); return false; }
                //判断数据类型的合法性
                if (this.isProcessing)
                {

                    // Small interim "100 Continue" replies are sent straight on and not
                    // accumulated, so the final response that follows starts its own buffer.
                    if (data.Length < 1000)
                    {
                        if (ByteHelper.Instance.IsStartWith(data, StaticByteText.Instance.GetByName("HTTP/1.1 100 Continue", null, false)) || ByteHelper.Instance.IsStartWith(data, StaticByteText.Instance.GetByName("HTTP/1.0 100 Continue", null, false)))
                        {
                            Loger.d("HTTP Continue");
                            return false;
                        }
                    }
                    if (this.isProcessing)
                    {
                        //保存到缓存
                        cachedChunks.Add(data);
                        cachedBytes.AddRange(data);
                        // cachFile always starts with the first response frame, so the status-line
                        // tests below still apply to later frames.
                        byte[] cachFile = cachedBytes.ToArray();
                        
                        //所有的替换都在CacheFile进行
                        if (configItem.is80WebServer)
                        {

                            //判断是否开启301重定向
                            string is80WebRedirectType = Global.SettingValue("is80WebRedirectType", "HTTP/1.1 301 Moved fornat123");
                            // The same setting is read twice: as the status line for the redirect,
                            // where "-1" turns redirects off, and through ToBoolTry. Both must
                            // pass, and the request method must be the RequestMethod default
                            // value.
                            if (is80WebRedirectType != "-1" && Global.SettingValue("is80WebRedirectType", "true").ToBoolTry() && messageInfo.requestMethod == default(RequestMethod))
                            {
                                string path = requestPath;
                                // Only 200 responses are considered for redirection. Every other
                                // status skips to the direct-send and completion checks.
                                if (ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.1 200", null, false)) || ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.0 200", null, false)))
                                {
                                    //处理返回头，如果是200
                                    if (!path.IsEmpty())
                                    {
                                        string temp = "";
                                        // A path matched by this configured regex is never
                                        // redirected.
                                        temp = Global.SettingValue("regexNoSpeedUpFileNameListFor301", "");
                                        // The configured regex and headerClient.isAjax each
                                        // exclude the path from redirection.
                                        if ((!temp.IsEmpty() && Regex.IsMatch(path, temp)) || headerClient.isAjax)
                                        {
                                            Loger.d(headerClient.isAjax + "不重定向" + path);
                                        }
                                        else
                                        {

                                            bool isFile = false;
                                            // isFile marks download-type extensions. Such requests
                                            // are redirected without the content-type tests and
                                            // are checked on every frame, not once.
                                            if (!this.messageInfo.fileExtension.IsEmpty())
                                            {
                                                string regFile = Global.SettingValue("redirectFileExtNamePattern", @"\.(exe|rar|iso|zip|doc|xls|docx|xlsx|css|js|jpeg|jpg|png|bmp|gif|ico|pdf|tar|rm|avi|mp3|mp4|flv|swf|mid|mdf|mov|mpg|gz|tif|psd|tar|gz|bz2|tgz|z|jar|apk|wav|rmvb|mpg|ppt|wma|wmv)$");
                                                if (Regex.IsMatch(this.messageInfo.fileExtension, regFile, RegexOptions.IgnoreCase))
                                                {
                                                    isFile = true;
                                                }
                                            }
                                            // Normal responses are examined once, after the blank
                                            // line ending the header has arrived, so the
                                            // Content-type header is complete when it is tested.
                                            if ((ByteHelper.Instance.Contains(cachFile, StaticByteText.Instance.GetByName("\r\n\r\n", null, false)) && !isHeaderChecked) || isFile)
                                            {

                                                isHeaderChecked = true;

                                                // When true, only responses that carry a
                                                // Content-type header may be redirected. When false,
                                                // a missing header does not block redirection.
                                                bool isRedirectContentTypeCheck = Global.SettingValue("isRedirectNeedHasContentType", "true").ToBoolTry();
                                                // notRed matches text, html, xml, javascript, json
                                                // and similar types. Those responses stay on the
                                                // local server unless the request is a file.
                                                string notRediect = Global.SettingValue("notRediectContentTypePattern", "\r\nContent-type:\\s?(((text)/(html|xml|javascript|plain|json))|((application)/(json|x)))");
                                                string strCacheFile = Encoding.UTF8.GetString(cachFile);
                                                // The test runs over the whole buffer as UTF-8 text,
                                                // header and any body bytes alike.
                                                bool notRed = Regex.IsMatch(strCacheFile, notRediect, RegexOptions.IgnoreCase);


                                                // The pattern needs the preceding CRLF, so a
                                                // Content-type header is only found after the status
                                                // line.
                                                bool hasContentType = Regex.IsMatch(strCacheFile, "\r\nContent-type:", RegexOptions.IgnoreCase);
                                                if (!hasContentType)
                                                {
                                                    Loger.i("不包括数据类型" + path);//如果请求头未包含Content-Type那么有可能是访问了网页还没有拼凑出完整的头部，要不然的话就是访问了一个非网页类型
                                                    Loger.d("不包括数据类型" + strCacheFile);//如果请求头未包含Content-Type那么有可能是访问了网页还没有拼凑出完整的头部，要不然的话就是访问了一个非网页类型
                                                }

                                                //对返回类型要求严格的直接返回原有的缓存
                                                bool isNotRed = false;
                                                // isNotRed gathers the reasons to keep this response
                                                // local. Any one of them cancels the redirect, even
                                                // for files.
                                                try
                                                {
                                                    //判断不重定向的文件
                                                    string notRedFileName = Global.SettingValue("notRedirectFileExtNamePattern", (@"\.(json)$"));
                                                    // A pattern of two characters or fewer is ignored,
                                                    // which lets an empty or short setting switch this
                                                    // exclusion off.
                                                    if (notRedFileName.Length > 2)
                                                    {
                                                        if (Regex.IsMatch(this.messageInfo.fileExtension, notRedFileName, RegexOptions.IgnoreCase))
                                                        {
                                                            isNotRed = true;//根据类型不重定向
                                                        }
                                                    }
                                                    if (!isNotRed)
                                                        if (hasContentType && !notRed)
                                                        {
                                                            // Small responses from dynamic pages stay local.
                                                            // With the defaults, a .php response with
                                                            // Content-Length: 2000 is under 5000 and is not
                                                            // redirected unless the remote address appears in
                                                            // webIpEx. A limit outside 1 to 19999 disables this
                                                            // rule.
                                                            int maxFileLength = Global.SettingValue("imageCodeMaxLength", "5000").ToIntTry();
                                                            if (maxFileLength > 0 && maxFileLength < 20000)
                                                            {
                                                                string net123ImageCodeExtensionEx = Global.SettingValue("imageCodeFileExtNamePattern", @"\.(jsp|aspx|php|asp|ashx)$");
                                                                // The dynamic-page extension must match as well.
                                                                // Without a Content-Length header the rule never
                                                                // fires.
                                                                if (Regex.IsMatch(this.messageInfo.fileExtension, net123ImageCodeExtensionEx, RegexOptions.IgnoreCase))
                                                                {
                                                                    string cc = "\r\nContent-Length: (?<length>\\d+)";
                                                                    Match mcc = Regex.Match(strCacheFile, cc, RegexOptions.IgnoreCase);
                                                                    if (mcc.Success)
                                                                    {
                                                                        int len = mcc.Groups["length"].Value.ToIntTry();
                                                                        if (len < maxFileLength)
                                                                        {
                                                                            // Addresses listed in webIpEx are exempt from this
                                                                            // rule, so their small responses can still be
                                                                            // redirected.
                                                                            if (!IsWebServerAddress())
                                                                            {
                                                                                isNotRed = true;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    if (!isNotRed)
                                                        if (hasContentType && !notRed)
                                                        {
                                                            // This second limit covers every extension: with the
                                                            // default 3000, any response declaring a
                                                            // Content-Length below 3000 stays local unless its
                                                            // address is in webIpEx.
                                                            int maxFileLength = Global.SettingValue("imageCodeAllFileMaxLength", "3000").ToIntTry();
                                                            if (maxFileLength > 0 && maxFileLength < 20000)
                                                            {
                                                                string cc = "\r\nContent-Length: (?<length>\\d+)";
                                                                Match mcc = Regex.Match(strCacheFile, cc, RegexOptions.IgnoreCase);
                                                                if (mcc.Success)
                                                                {
                                                                    int len = mcc.Groups["length"].Value.ToIntTry();
                                                                    if (len < maxFileLength)
                                                                    {
                                                                        if (!IsWebServerAddress())
                                                                        {
                                                                            isNotRed = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Loger.e("处理不重定向文件类型出错", ex);
                                                }

                                                // A response is redirected when it passes the
                                                // content-type test that applies to the current
                                                // setting, or when it is a file, and no exclusion
                                                // above was set.
                                                if (!isNotRed)
                                                if ((isRedirectContentTypeCheck && hasContentType && !notRed) || (!isRedirectContentTypeCheck && !notRed) || isFile)
                                                {
                                                    //如果是文本类型或者是文件大小为0或者有下载请求
                                                    string redirectNetwork = headerClient.cacheSiteUrl + path;
                                                    // The target is the cache site URL joined with the
                                                    // original path, adjusted in place by
                                                    // SpeedUpHelper.ApplySpeedUpPartion before it is
                                                    // used.
                                                    ST<SpeedUpHelper>.Obj.ApplySpeedUpPartion(ref redirectNetwork, redirectNetwork);
                                                    // The configured status line is followed by fixed
                                                    // headers, the Location target and a zero
                                                    // Content-Length, so the client receives an empty
                                                    // redirect body.
                                                    string newFile = string.Format(is80WebRedirectType + "\r\nDate: Mon, 28 Apr 2014 17:44:38 GMT\r\nServer: GALDAZA/ForSpeedUp2014\r\nX-Powered-By: GALDAZA/1.14\r\nlocation: {0}\r\nContent-Length: 0\r\nContent-Type: text/html\r\n\r\n", redirectNetwork);
                                                    data = Encoding.UTF8.GetBytes(newFile);
                                                    // Marks the user's port-80 exchange as redirected.
                                                    // The held response bytes are then thrown away and
                                                    // never reach the client.
                                                    clientUser.isChange80WebServerStop = true;
                                                    cachedBytes = new List<byte>();
                                                    cachedChunks = new List<byte[]>();
                                                    Loger.d("已返回重定向forspeedup" + redirectNetwork);
                                                    // Processing stops, so later frames of the discarded
                                                    // response pass straight through this method.
                                                    isProcessing = false;
                                                    return false;
                                                }
                                            }


                                        }
                                    }

                                }
                            }
                        }
                else
                {
                    // For sites not served by port 80, the same two-way read of this setting
                    // decides whether 200 HTML responses are redirected to the outside site.
                    string isSpeedUpWebRedirectType = Global.SettingValue("isSpeedUpWebRedirectType", "HTTP/1.1 301 Moved fornat123a80");
                    //判断是否开启301重定向
                    if (isSpeedUpWebRedirectType != "-1" && Global.SettingValue("isSpeedUpWebRedirectType", "true").ToBoolTry() && messageInfo.requestMethod == default(RequestMethod))
                    {
                        // Here files are never redirected; only non-file paths are tested.
                        string path = requestPath;
                        if (ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.1 200", null, false)) || ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.0 200", null, false)))
                        {
                            //处理返回头，如果是200
                            if (!path.IsEmpty())
                            {
                                bool isFile = false;
                                if (!messageInfo.fileExtension.IsEmpty())
                                {
                                    string regFile = Global.SettingValue("redirectFileExtNamePattern", @"\.(exe|rar|iso|zip|doc|xls|docx|xlsx|css|js|jpeg|jpg|png|bmp|gif|ico|pdf|tar|rm|avi|mp3|mp4|flv|swf|mid|mdf|mov|mpg|gz|tif|psd)$");
                                    if (Regex.IsMatch(messageInfo.fileExtension, regFile, RegexOptions.IgnoreCase))
                                    {
                                        isFile = true;
                                    }
                                }

                                if (!isFile)
                                {

                                    //获取文件类型，如果是text/html的则重定向

                                    string reg301speedUp80 = Global.SettingValue("speedUpRediectContentTypePattern", "\r\nContent-type: text/(html)");
                                    // The default pattern fires only on a Content-type of
                                    // text/html in the buffered header.
                                    string str = Encoding.UTF8.GetString(cachFile);
                                    if (Regex.IsMatch(str, reg301speedUp80, RegexOptions.IgnoreCase))
                                    {
                                        redirectPath = requestPath;
                                        RebuildFileName(ref redirectPath);
                                        string forredirectSite = "http://" + configItem.outSite + redirectPath;
                                        string newFile = string.Format(isSpeedUpWebRedirectType + "\r\nDate: Mon, 28 Apr 2014 17:44:38 GMT\r\nServer: GALDAZA/For80Server2014\r\nX-Powered-By: GALDAZA/1.14\r\nlocation: {0}\r\nContent-Length: 0\r\nContent-Type: text/html\r\n\r\n", forredirectSite);
                                        data = Encoding.UTF8.GetBytes(newFile);
                                        // Same effect as the port-80 branch: the held response is
                                        // dropped and the redirect is sent in its place.
                                        clientUser.isChange80WebServerStop = true;
                                        cachedBytes = new List<byte>();
                                        cachedChunks = new List<byte[]>();
Loger.d("已返回重定向for80" + forredirectSite);


                                        isProcessing = false;
                                        return false;
                                    }
                                }
                            }

                        }
                    }
                }
                        
                        // Responses that are sent without rebuilding: listed download types,
                        // judged by the path and query, and anything over 2 MiB.
                        bool isDirectSend = false;
                        if (messageInfo != null)
                        {
                            // The default list is anchored only at the end, so "/get.exe" and
                            // "/setup?x=a.zip" match, but "/a.zip?v=1" does not.
                            string net123xxx = Global.SettingValue("regexDirectSendFileTypes", (@"(exe|rar|iso|zip|doc|xls|docx|xlsx)$"));
                            if (Regex.IsMatch(messageInfo.pathAndQuery.ToStringTry(), net123xxx, RegexOptions.IgnoreCase))
                            {
                                isDirectSend = true;
                                Loger.d("直接发送");
                            }
                        }

                        // 2097152 bytes is 2 MiB, counted over everything accumulated so far,
                        // header included.
                        if (cachFile.Length > 2097152)
                        {
                            //大于2mb直接发送
                            isDirectSend = true;
                        }
                        
                        if (isDirectSend)
                        {
                            // Everything accumulated so far is sent unchanged. Processing then
                            // stops, so the rest of the body passes frame by frame.
                            data = cachFile;
                            cachedBytes = new List<byte>();
                            cachedChunks = new List<byte[]>();
                            Loger.d("大文件不处理" + cachFile.Length.ToString());
                            isProcessing = false;
                            return false;
                        }

                        else
                            //说明是正常的返回，识别到正常的返回后检查数据是不是接收完毕了
                            if (ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.1 200 OK", null, false)) || ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.0 200 OK", null, false)))
                            {

                                // The check applies only to an exact "200 OK" status line. Other
                                // 200 texts and 3xx replies fall through to the error-code test
                                // and then to the end of the method.
                                bool isForceCheck = true;
                                // CheckByte reports whether the response has ended (isWhile) and
                                // whether its length matches (isForceCheck). If it ended but the
                                // length is wrong, the held data is sent on as it is, not
                                // rewritten.
                                bool isWhile = ST<IsResponseEndChecker>.Obj.CheckByte(ref cachFile, true, ref isForceCheck, false);
                                // When the response has ended but the length is wrong, the text is
                                // logged and the raw buffer goes out through the last branch
                                // below.
                                if (isWhile && !isForceCheck)
                                {
                                    string mm = System.Text.Encoding.UTF8.GetString(cachFile);
                                    Loger.i("数据结束但是长度不正确\r\n" + mm);
                                }
                                // CacheEnd forces this path, so whatever has been held is released
                                // even when the body looks unfinished.
                                if (isForce) { Loger.d("被强行发送"); isWhile = true; }
                                if ((isWhile && isForceCheck )|| isForce)
                                {
                                    // Only a complete response, or a forced one, is analysed and
                                    // rebuilt. messageInfo is refreshed with its details first.
                                    headerClient.AnalyseResponse(ref cachFile);
                                    messageInfo = headerClient.mss;
                                    headerClient.RebuildResponse(ref cachFile, false);
                                    data = cachFile;
                                    cachedBytes = new List<byte>();
                                    cachedChunks = new List<byte[]>();

                                    return false;
                                } else if (!isWhile)
                                {
                                    // The response isn't finished, so this frame is held and stays
                                    // in cachedBytes until the next frame or CacheEnd.
                                    return true;
                                } else
                                {
                                    //如果是错误的就返回false
                                    data = cachFile;
                                    // An ended response with a bad length is sent as accumulated.
                                    // The buffers are cleared, but isProcessing stays set.
                                    cachedBytes = new List<byte>();
                                    cachedChunks = new List<byte[]>();
                                    return false;
                                }

                            }
                        try
                        {
                            // The one-character prefixes match every 4xx and 5xx status.
                            if (ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.1 4", null, false)) ||
                                ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.0 4", null, false)) ||
                                ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.1 5", null, false)) ||
                                ByteHelper.Instance.IsStartWith(cachFile, StaticByteText.Instance.GetByName("HTTP/1.0 5", null, false)))
                            {
                                // Error pages are rebuilt only when this setting is on, and only
                                // when the remote address is in webIpEx or error-page rebuilding
                                // is enabled.
                                if (Global.SettingValue("isEnableErrorPageDefine", "true").ToBoolTry())
                                {
                                    bool is80WebValue = IsWebServerAddress();

                                    if (is80WebValue || Global.SettingValue("errorPageRebuildHtmlIsEnable", "true").ToBoolTry())
                                    {
                                        bool isForceCheck = true;
                                        // Same completion logic as the 200 OK branch, except that
                                        // the last argument to CheckByte is true.
                                        bool isWhile = ST<IsResponseEndChecker>.Obj.CheckByte(ref cachFile, true, ref isForceCheck, true);
                                        if (isWhile && !isForceCheck)
                                        {
                                            string mm = System.Text.Encoding.UTF8.GetString(cachFile);
                                            Loger.i("非正常页面数据结束但是长度不正确\r\n" + mm);
                                        }
                                        if (isForce) { Loger.d("被强行发送"); isWhile = true; }
                                        if ((isWhile && isForceCheck) || isForce)
                                        {
                                            headerClient.AnalyseResponse(ref cachFile);
                                            messageInfo = headerClient.mss;
                                            // The webIpEx result is passed on, so RebuildResponse
                                            // can rebuild error pages from listed addresses
                                            // differently.
                                            headerClient.RebuildResponse(ref cachFile, is80WebValue);
                                            data = cachFile;
                                            cachedBytes = new List<byte>();
                                            cachedChunks = new List<byte[]>();
                                            return false;
                                        } else if (!isWhile)
                                        {
                                            // The error page is incomplete, so the frame is held
                                            // for more data.
                                            return true;
                                        } else
                                        {
                                            //如果是错误的就返回false
                                            data = cachFile;
                                            cachedBytes = new List<byte>();
                                            cachedChunks = new List<byte[]>();
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Loger.e("处理特殊代码出错", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("CacheSaveBytes出错", ex);
            }
            // Reached by statuses that none of the branches above handle, and by caught errors. It
            // stops processing and sends the current frame as it is, and later frames pass
            // unchanged.
            isProcessing = false;
            return false;
        }

        /// <summary>
        /// The address is read from notConnectMsg as the text after the marker "远程" in
        /// "address:port" form. A missing marker gives index 1, and a value without a colon makes
        /// addressParts[1] throw. The address is matched as a substring of webIpEx.
        /// </summary>
        private bool IsWebServerAddress() {
            string val = configItem.notConnectMsg;
            int ii=val.IndexOf("远程")+2;
            string addressAndPort = val.Substring(ii);
            string[] addressParts = addressAndPort.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            string address = addressParts[0];
            string port = addressParts[1];
            string isWebServer80 = Global.SettingValue("webIpEx", "");
            bool is80WebValue = isWebServer80.Contains(address);
            return is80WebValue;
        }

        /// <summary>
        /// 根据url重新构造文件名
        /// </summary>
        /// <param name="fileName"></param>
        public void RebuildFileName(ref string fileName)
        {
            try
            {
                // Paths without the cache-folder tag come back unchanged. So does a failure, which
                // is only logged.
                string tag = HttpCacheProcessor.nat123CacheFolder;
                if (!fileName.Contains(tag)) return;
                // The tag and the next two segments, host and cookie id, are removed along with
                // anything before them. "{tag}site.com/abc/a/b.html" becomes "/a/b.html".
                string reg = @"(?<tagPart>" + tag + @"(?<hostName>[^/]+)/(?<cookieId>[^/]+))(?<path>.*)";
                Match m = Regex.Match(fileName, reg);
                if (m.Success)
                {
                    string namea = m.Groups["path"].Value;
                    Loger.d(string.Format("文件名由{0}更改为{1}",fileName,namea ));

                    fileName = namea;
                }
            }
            catch (Exception ex)
            {
                Loger.e("RebuildFileName出错", ex);
            }
        }

        /// <summary>
        /// 将已经缓存的数据返回回去并且清除本地缓存名称
        /// </summary>
        /// <returns></returns>
        public byte[] CacheEnd()
        {
            //如果已经写入缓存了数据但数据没有传输完毕，那么继续写入
            try
            {
                // Only a response still in progress with bytes held is flushed. Otherwise nothing
                // is sent and null comes back.
                if (isProcessing)
                {
                    if (cachedBytes.Count > 0)
                    {
                        byte[] emptyBytes = new byte[0];
                        // Passing an empty frame with isForce adds nothing and makes
                        // CacheSaveBytes release what is held. If a path replaces data, emptyBytes
                        // becomes those bytes; if not, an empty array is returned.
                        CacheSaveBytes(ref emptyBytes,true);
                        isProcessing = false;
                        return emptyBytes;
                    }
                }

                BufferString("", "请求结束");


                // null signals that nothing was held.
                return null;
            }
            catch (Exception ex)
            {
                Loger.e("CacheEnd出错", ex);
                return null;
            }
        }

        #region 缓存功能

        /// <summary>
        /// Response frames held for the current request. cachedBytes is the flattened copy that is
        /// tested and rebuilt. Both are reset on each new request line and after every send or
        /// redirect.
        /// </summary>
        List<byte[]> cachedChunks = new List<byte[]>();
        List<byte> cachedBytes = new List<byte>();

        /// <summary>
        /// 字符串写入调试文件
        /// </summary>
        /// <param name="text"></param>
        /// <param name="title"></param>
        void BufferString(string text, string title = "")
        {
            // Builds a labelled text from the title, requestCount and the given text, bracketed on
            // separate lines; the string stays local to this method.
            string tag = "";
            string info = "";
            string debugText = tag + title + "***" + info + "***---" + requestCount + "---[\r\n" + text + "\r\n]";
        }

        /// <summary>
        /// 字节数组写入调试文件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="title"></param>
        void BufferByte(byte[] data, string title = "")
        {
            // Converts the bytes with Global.GetString before handing them to BufferString with
            // the same title.
            string buffer = Global.GetString(data);
            BufferString(buffer, title);
        }
        #endregion
    }
}
