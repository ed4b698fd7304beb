/*
 * Chooses the speed-up address that requests go through and, per file extension, swaps it for
 * another route. GetSpeedUpIp tries sources in order: Global.thisSingleIp, then defineSpeedUpIp,
 * then forceSpeedUpIpPort, and finally speedUpDefaultIp. It keeps only hosts found in the
 * comma-separated onlineIP list and records its pick in speedUpIp. ApplySpeedUpPartion rebuilds an
 * extension-to-route dictionary when the clock minute changes. It then replaces speedUpIp inside
 * the caller's address, so it depends on speedUpIp having been set by an earlier pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetComm
{
    class SpeedUpHelper
    {
        #region 加速相关

        public static string onlineIPFileKey = "onlineIP";
        /// <summary>
        /// Holds the last address picked by GetSpeedUpIp or parseDefineSpeedUpIp.
        /// ApplySpeedUpPartion searches for this text to replace.
        /// </summary>
        string speedUpIp = "";
        /// <summary>
        /// Maps an extension with its leading dot, such as ".jpg", to a route. It is null while
        /// partitioning is off, single-IP mode is on, or before the first rebuild.
        /// </summary>
        Dictionary<string, string> speedUpPartDic = null;

        /// <summary>
        /// Starts at the current minute, so the first rebuild waits until the clock minute changes.
        /// Until then the dictionary stays null.
        /// </summary>
        int minute_sUPart = DateTime.Now.Minute;
        object lock_sUPart = new object();
        /// <summary>
        /// 根据配置字段回去加速ip
        /// </summary>
        public string GetSpeedUpIp(PureTcp.ConfigItem a)
        {
            // Candidates are compared by bare host, so entries here must be hosts without scheme
            // or port.
            var onlineIpList = "onlineIP".FileKeyValueEx("").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            string result;
            try
            {
                if ("isEnableThisSingleIpSpeedUp".SettingValue(true.ToString()).ToBoolTry())
                {
                    if (!Global.thisSingleIp.IsEmpty() && Global.canVisitPortList.Count > 0)
                    {
                        if (onlineIpList.Contains(Global.thisSingleIp))
                        {
                            var tmpIp = string.Format("http://{0}:{1}", Global.thisSingleIp, Global.canVisitPortList[0]);
                            if (Global.canVisitPortList[0] == "80")
                            {
                                tmpIp = string.Format("http://{0}", Global.thisSingleIp);
                            }
                            speedUpIp = tmpIp;
                            result = tmpIp;
                            return result;
                        }
                    }
                }
                // Explicit lists are parsed with isUseDefault true, which returns "" when none of
                // their hosts is online, so the next source is tried.
                var defineSpeedUpIp_ = "defineSpeedUpIp".FileKeyValueEx<string>("", min: 2);
                if (!defineSpeedUpIp_.IsEmpty())
                {
                    var rr = parseDefineSpeedUpIp(a, onlineIpList, defineSpeedUpIp_, true);
                    if (!rr.IsEmpty())
                    {
                        result = rr;
                        return result;
                    }
                }
                //如果强制加速
                if ("isEnableBuyIpSpeedUp".SettingValue(true.ToString()).ToBoolTry())
                {
                    var forceSpeedUpIpPort = "forceSpeedUpIpPort".SettingValue("");
                    if (!forceSpeedUpIpPort.IsEmpty())
                    {
                        var rr = parseDefineSpeedUpIp(a, onlineIpList, forceSpeedUpIpPort, true);
                        if (!rr.IsEmpty())
                        {
                            result = rr;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("处理强制IP加速出错", ex);
            }

            // The default list is parsed with isUseDefault false, so with every host offline it
            // returns its last entry rather than "".
            var d = "speedUpDefaultIp".SettingValue("http://203.0.113.95;http://127.0.0.1");

            result = parseDefineSpeedUpIp(a, onlineIpList, d);
            return result;

        }
        /// <summary>
        /// d is read as ';'-separated addresses. With isUseDefault false and no ';', d is returned
        /// unchecked. Otherwise the entry at a.useIpIndex wins if it is in range and online, then
        /// the first online entry in list order. If none is online, the result is "" when
        /// isUseDefault is true, else the last entry. Every result except that "" is also stored in
        /// speedUpIp.
        /// </summary>
        private string parseDefineSpeedUpIp(PureTcp.ConfigItem a, List<string> onlineIpList, string d, bool isUseDefault = false)
        {
            string result;
            if (!d.Contains(";") && !isUseDefault)
            {
                speedUpIp = d;
                result = d;
            }
            else
            {
                var ads = d.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                var ss = "";
                var ipIndex = a.useIpIndex.ToIntTry();
                if (ipIndex >= 0 && ipIndex < ads.Length)
                {
                    var ip = ads[ipIndex].Replace("http://", "");
                    var idx1 = ip.IndexOf(":");
                    if (idx1 > 0)
                    {
                        ip = ip.Remove(idx1);
                    }
                    if (onlineIpList.Contains(ip))
                    {
                        speedUpIp = ads[ipIndex];
                        result = ads[ipIndex];
                        return result;
                    }
                }
                foreach (var item in ads)
                {
                    var ip = item.Replace("http://", "");
                    var idx1 = ip.IndexOf(":");
                    if (idx1 > 0)
                    {
                        ip = ip.Remove(idx1);
                    }
                    if (onlineIpList.Contains(ip))
                    {
                        speedUpIp = item;
                        result = item;
                        return result;
                    }
                    ss = item;
                }
                Loger.d("所有符合条件的ip已离线");
                if (isUseDefault)
                {
                    result = "";
                }
                else
                {
                    speedUpIp = ss;
                    result = ss;
                }
            }
            return result;
        }

        void InitSpeedUpPartion()
        {
            try
            {
                if ("speedUpPartionIsEnable".SettingValue("true").ToBoolTry())
                {
                    lock (lock_sUPart)
                    {
                        // Any call in a different minute triggers a rebuild. The minute is
                        // recorded before building, so a rebuild that throws keeps the old
                        // dictionary and is not retried until the minute changes again.
                        if (minute_sUPart != DateTime.Now.Minute)
                        {
                            minute_sUPart = DateTime.Now.Minute;
                            // A fresh dictionary is filled and only then assigned, so readers
                            // outside the lock never see it half built or emptied in place.
                            var partDic = new Dictionary<string, string>();
                            //文件类型与 路由的对应
                            //如果单ip优先 不做分离操作 
                            if (!("isEnableThisSingleIpSpeedUp".SettingValue(true.ToString()).ToBoolTry()))
                            {
                                var onlineIpList = "onlineIP".FileKeyValueEx("").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                var fileType2Route = "fileType2Route".SettingValue("");
                                var fileType2RouteItem = fileType2Route.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var item in fileType2RouteItem)
                                {
                                    var ss = item.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (ss.Length >= 2)
                                    {
                                        //真实的路由
                                        for (int i = 1; i < ss.Length; i++)
                                        {
                                            var route = ss[i];
                                            var ip = route.Replace("http://", "");
                                            var idx1 = ip.IndexOf(":");
                                            if (idx1 > 0)
                                            {
                                                ip = ip.Remove(idx1);
                                            }
                                            if (onlineIpList.Contains(ip))
                                            {
                                                if (partDic.ContainsKey(ss[0]))
                                                {
                                                    partDic.Remove(ss[0]);
                                                }
                                                partDic.Add(ss[0], route);
                                                break;
                                            }
                                        }
                                    }
                                }
                                speedUpPartDic = partDic;
                            }
                            else
                            {
                                speedUpPartDic = null;
                            }
                        }
                    }
                }
                else
                {
                    speedUpPartDic = null;
                }
            }
            catch (Exception ex)
            {
                Loger.e("InitSpeedUpPartion出错", ex);
            }
        }

        /// <summary>
        /// Returns the extension with its leading dot, ignoring dots in a query string. Example:
        /// "/a/b.js?v=1.2" has its last dot after '?', so the scan back finds ".js" and cuts the
        /// query. "/a/b?v=1.2" gives "", as does a dot at index 0.
        /// </summary>
        public string GetFileType(string a)
        {
            var fileType = "";
            var url = a;
            var iLastIndexOfPoint = url.LastIndexOf(".");
            try
            {
                var idxOfIqtChar = url.IndexOf("?");
                if (idxOfIqtChar > 0 && iLastIndexOfPoint > idxOfIqtChar)
                {
                    // No dot before '?' means no extension.
                    iLastIndexOfPoint = -1;
                    for (int i = idxOfIqtChar - 1; i >= 0; i--)
                    {
                        if (url[i] == '.')
                        {
                            iLastIndexOfPoint = i;
                            url = url.Remove(idxOfIqtChar);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("GetFileType修正文件路径中的点所在位置出错", ex);
            }
            if (iLastIndexOfPoint > 0)
            {
                fileType = url.Substring(iLastIndexOfPoint);
                // When the last dot precedes '?', the query is still attached, so ".js?x" is
                // trimmed to ".js".
                var idql = fileType.IndexOf("?");
                if (idql > 0)
                {
                    fileType = fileType.Remove(idql);
                }
            }
            else
            {
                fileType = "";
            }
            return fileType;
        }

        public void ApplySpeedUpPartion(ref string randIpWithPort, string path)
        {
            InitSpeedUpPartion();
            // The local copy keeps a concurrent rebuild from swapping the dictionary mid-call.
            var partDic = speedUpPartDic;
            if (partDic != null && partDic.Count > 0)
            {
                path = GetFileType(path);
                if (partDic.ContainsKey(path))
                {
                    var route = partDic[path];
                    // The lookup uses the exact, case-sensitive extension. Every occurrence of
                    // speedUpIp in the address is replaced by the route.
                    randIpWithPort = randIpWithPort.Replace(speedUpIp, route);
                }
            }
        }

        #endregion 加速相关
    }
}
