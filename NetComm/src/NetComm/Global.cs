/*
 * Static settings store for the whole process. SaveServerIpPortInfo writes server fields to the
 * per-key .txt file store. GetSetting reads them back, preferring a cache decoded from the
 * commonSetting value, which it rebuilds whenever commonSetting or updateConfigTag changes. When
 * the cache holds a netShareServers entry, GetBuyInfoTable turns its hex-encoded XML into a table,
 * and DealWithNetShareSetting_espn flattens that table into per-user keys, address lists and the
 * public static speed-up lists. The cache rebuild, including that flattening, runs under
 * globalLocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using System.Xml;
using System.Data;
using UitilityFrameX.Tools;

namespace NetComm
{
    #region 只有自身应用才需要重载的函数
    public static class Global
    {
        /// <summary>
        /// Decoded key/value cache that GetSetting reads; it is replaced with a new instance on
        /// every rebuild and filled through SaveKeySetting.
        /// </summary>
        private static Dictionary<string, string> dicKeySetting = new Dictionary<string, string>();
        private static object globalLocker = new object();
        /// <summary>
        /// Snapshots of the last commonSetting and updateConfigTag file values; a difference in
        /// either triggers a cache rebuild.
        /// </summary>
        private static string commonSettingOld = "";
        private static string updateConfigTagOld = "";

        /// <summary>
        /// key 用户名 value  用户的ip列表
        /// </summary>
        public static Dictionary<string, List<string>> dicServerUserIpList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Replaced with new lists during each netShareServers rebuild, so a reference taken
        /// earlier keeps its old contents.
        /// </summary>
        public static List<string> speedUpIpList = new List<string>();
        public static List<string> speedUpUserList = new List<string>();

        public static string thisSingleIp = "";
        public static List<string> canVisitPortList = new List<string>();

        public static string thisUserName = "";
        public static string thisPassWord = "";


        public static bool hasLoadNatConfig = false;//从文件中加载过natconfigmode标识
        public static bool hasOpenOutPort = false;
        /// <summary>
        /// 设置是否为服务器
        /// </summary>
        public static bool isServer = false;

        public static bool hasReciveNAT123_IS_NAT123PORT = false;//标记是否已经接收到服务器发来的is_nat123port
        public static List<int> hasReciveNAT123_IS_NAT123PORTList = new List<int>();//标记是否已经接收到服务器发来的is_nat123port
        public static bool isOnline = true;
        public static bool isServiceCenterOnline = true;
        public static int subUserCount = 0;
        public static bool isDay = true;
        public static bool isDns = false;
        #region save 和get setting
        /// <summary>
        /// 从文件中加载配置
        /// </summary>
        public static string SettingValue(this string name, string value)
        {
            // Extension form of GetSetting, so a call like "key".SettingValue("default") reads
            // through the same cache.
            return Global.GetSetting(name, value);
        }

        /// <summary>
        /// Entries 1 to 4 are saved unconditionally, so the list needs at least five items, and
        /// entry 0 is never read. Further fields are saved only when the count reaches each
        /// threshold: 6, 7, 14 and 15.
        /// </summary>
        public static void SaveServerIpPortInfo(List<string> msgContentList)
        {
            "webIp".SaveFileValueByKeyAndType(msgContentList[1], ".txt");
            "webPort".SaveFileValueByKeyAndType(msgContentList[2], ".txt");
            "noWebIP".SaveFileValueByKeyAndType(msgContentList[3], ".txt");
            "noWebPort".SaveFileValueByKeyAndType(msgContentList[4], ".txt");
            if (msgContentList.Count >= 6)
            {
                "cname".SaveFileValueByKeyAndType(msgContentList[5], ".txt");
            }
            if (msgContentList.Count >= 7)
            {
                "extIpPort".SaveFileValueByKeyAndType(msgContentList[6], ".txt");
            }
            // adCodes is stored after SimpleEncodeString with 4, while the other fields are stored
            // as received.
            if (msgContentList.Count >= 14)
            {
                "dns1".SaveFileValueByKeyAndType(msgContentList[7], ".txt");
                "dns2".SaveFileValueByKeyAndType(msgContentList[8], ".txt");
                "adCodes".SaveFileValueByKeyAndType(ByteDataConverter.Instance.SimpleEncodeString(msgContentList[9], 4), ".txt");
                "speedUpDefaultIp".SaveFileValueByKeyAndType(msgContentList[10], ".txt");
                "isClientCompress".SaveFileValueByKeyAndType(msgContentList[11], ".txt");
                "isSpeedUp".SaveFileValueByKeyAndType(msgContentList[12], ".txt");
                "speedUpFileType".SaveFileValueByKeyAndType(msgContentList[13], ".txt");
            }
            // Saving a new commonSetting value makes the next GetSetting call see a changed value
            // and rebuild the cache.
            if (msgContentList.Count >= 15)
            {
                "commonSetting".SaveFileValueByKeyAndType(msgContentList[14], ".txt");
            }
        }

        /// <summary>
        /// The result comes from the decoded cache when it has a non-empty value for name; a stored
        /// empty value yields defaultValue. If commonSetting is empty, the key is missing, or
        /// anything throws, the per-key file value is returned, with defaultValue as its fallback.
        /// </summary>
        public static string GetSetting(string name, string defaultValue)
        {
            try
            {
                // Both file values are read on every call, so an edit to either one is picked up
                // without a restart.
                var thisCommonSetting = "commonSetting".FileKeyValueEx("", ".txt");
                var thisUpdateTag = "updateConfigTag".FileKeyValueEx("", ".txt");
                if (thisCommonSetting.IsEmpty())
                {
                    return name.FileKeyValueEx(defaultValue, ".txt");
                }

                lock (globalLocker)
                {
                    //重新读取配置


                    if (commonSettingOld != thisCommonSetting || updateConfigTagOld != thisUpdateTag)
                    {
                        // A fresh dictionary means keys dropped from commonSetting disappear from
                        // the cache.
                        dicKeySetting = new Dictionary<string, string>();
                        // The format is "key,value;key,value". Each part is decoded with
                        // SimpleDecodeString using 4, and parts after the second comma are
                        // ignored. Empty segments and entries with fewer than two parts are
                        // skipped.
                        string[] strList = thisCommonSetting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string oneStr in strList)
                        {
                            string[] strOneList = oneStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (strOneList.Length >= 2)
                            {
                                var keyStr = ByteDataConverter.Instance.SimpleDecodeString(strOneList[0], 4);
                                var valueStr = ByteDataConverter.Instance.SimpleDecodeString(strOneList[1], 4);
                                SaveKeySetting(keyStr, valueStr);


                                // Keys derived from netShareServers go into the same cache, so a
                                // later entry in commonSetting with the same key replaces them,
                                // and they replace earlier entries.
                                if (keyStr == "netShareServers")
                                {
                                    DealWithNetShareSetting_espn(valueStr);
                                }
                            }
                        }
                        // Updated only after a successful parse; if parsing throws, the old
                        // snapshot remains and the next call tries the rebuild again.
                        commonSettingOld = thisCommonSetting;
                        updateConfigTagOld = thisUpdateTag;
                    }

                    if (dicKeySetting.ContainsKey(name))
                    {
                        var result = dicKeySetting[name];
                        if (result.IsEmpty())
                        {
                            result = defaultValue;
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("加载配置出错", ex);
            }

            return name.FileKeyValueEx(defaultValue, ".txt");
        }
        /// <summary>
        /// Flattens the netShareServers table. Every cell is stored under its column name joined
        /// with the row's user name. ip:inport pairs build extIpPortBuy, and speed-up URLs build
        /// forceSpeedUpIpPort; rows whose user matches forceSpeedUpUserName are placed at the front
        /// of both. Both values are saved after every row, so the last save holds the totals.
        /// </summary>
        private static void DealWithNetShareSetting_espn(string valueStr)
        {
            try
            {
                DataTable dt = GetBuyInfoTable(valueStr);
                string thisIp = "", thisIpPort = "";
                // Read from the file store; this user's addresses are prepended rather than
                // appended.
                var thisUser = "forceSpeedUpUserName".FileKeyValueEx("", ".txt");
                if (dt != null)
                {
                    // The lists are reset only when a table was parsed; a null table leaves the
                    // previous lists in place.
                    dicServerUserIpList = new Dictionary<string, List<string>>();
                    speedUpIpList = new List<string>();
                    speedUpUserList = new List<string>();
                    foreach (DataRow row in dt.Rows)
                    {
                        var userName = row["nets_userName"].ToStringTry();
                        var cname = row["nets_cname"].ToStringTry();
                        var speedupPort = row["nets_speedupPort"].ToStringTry();
                        var nets_Ips = row["nets_Ips"].ToStringTry();
                        var nets_inPort = row["nets_inport"].ToStringTry();
                        // Defaults to 1 so that a row with no usable nets_canSpeedUp value still
                        // counts as able to speed up, unless the read throws and is caught.
                        int canSpeedUp = 1;
                        try
                        {
                            canSpeedUp = row["nets_canSpeedUp"].ToIntTry();
                        }
                        catch (Exception ex)
                        {
                            Loger.e("nets_canSpeedUp出错", ex);
                        }

                        var nets_IpsNotSpeedUp = "";
                        try
                        {
                            nets_IpsNotSpeedUp = row["nets_IpsNotSpeedUp1"].ToStringTry();
                        }
                        catch (Exception ex)
                        {
                            Loger.e("nets_canSpeedUp出错", ex);
                        }
                        

                        foreach (DataColumn dc in dt.Columns)
                        {
                            // For example, column nets_cname in a row for user "u1" is stored as
                            // key "nets_cnameu1".
                            var dcNameNew = dc.ColumnName + userName;

                            //因为有几个user名称相同，但内外网ip不一样的情况， 所以就以key为userName存储其外网的ip吧
                            if (dc.ColumnName == "nets_Ips")
                            {
                                if (!dicServerUserIpList.ContainsKey(userName))
                                {
                                    dicServerUserIpList.Add(userName, new List<string>());
                                }
                                // The whole nets_Ips cell is added as one entry, without splitting
                                // on commas; identical cells from rows with the same user are kept
                                // once.
                                if (!dicServerUserIpList[userName].Contains(row[dc.ColumnName].ToStringTry()))
                                {
                                    dicServerUserIpList[userName].Add(row[dc.ColumnName].ToStringTry());
                                }
                            }


                            SaveKeySetting(dcNameNew, row[dc.ColumnName].ToStringTry());
                        }
                        var nets_IpsArray = nets_Ips.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        var nets_Ipsstr = "";

                        foreach (var thiz in nets_IpsArray)
                        {
                            var ipPort = thiz + ":" + nets_inPort;
                            var httpipportstr = "http://" + thiz;
                            if (!speedupPort.IsEmpty() && speedupPort != "80")
                            {
                                httpipportstr = httpipportstr + ":" + speedupPort;
                            }
                            // Ensures a ';' at both ends before concatenating, so that appended or
                            // prepended entries stay separated; the outer separators are trimmed
                            // when saved.
                            if (!thisIpPort.StartsWith(";"))
                            {
                                thisIpPort = ";" + thisIpPort;
                            }
                            if (!thisIpPort.EndsWith(";"))
                            {
                                thisIpPort = thisIpPort + ";";
                            }
                            if (!thisIp.StartsWith(";"))
                            {
                                thisIp = ";" + thisIp;
                            }
                            if (!thisIp.EndsWith(";"))
                            {
                                thisIp = thisIp + ";";
                            }

                            if (!nets_Ipsstr.StartsWith(";"))
                            {
                                nets_Ipsstr = ";" + nets_Ipsstr;
                            }
                            if (!nets_Ipsstr.EndsWith(";"))
                            {
                                nets_Ipsstr = nets_Ipsstr + ";";
                            }

                            if (userName == thisUser)
                            {
                                thisIpPort = ipPort + thisIpPort;
                            }
                            else
                            {
                                thisIpPort = thisIpPort + ipPort;
                            }

                            bool hasNotExistInIpsNotSpeedUp = true;
                            if (!nets_IpsNotSpeedUp.IsEmpty())
                            {
                                // A substring test, so an IP that is contained in a longer listed
                                // address also counts as excluded.
                                if (nets_IpsNotSpeedUp.Contains(thiz))
                                {
                                    hasNotExistInIpsNotSpeedUp = false;
                                }
                            }

                            // An address becomes a speed-up target only if speedupPort is set,
                            // canSpeedUp is 1, and the address is not excluded.
                            if (!speedupPort.IsEmpty() && canSpeedUp == 1 && hasNotExistInIpsNotSpeedUp)
                            {
                                if (!speedUpUserList.Contains(userName))
                                {
                                    speedUpUserList.Add(userName);
                                }
                                if (!speedUpIpList.Contains(httpipportstr))
                                {
                                    speedUpIpList.Add(httpipportstr);
                                }
                                nets_Ipsstr = nets_Ipsstr + httpipportstr;
                            }
                        }

                        if (userName == thisUser)
                        {
                            thisIp = nets_Ipsstr + thisIp;
                        }
                        else
                        {
                            thisIp = thisIp + nets_Ipsstr;
                        }

                        SaveKeySetting("extIpPortBuy", thisIpPort.Trim(new char[] { ';' }));

                        SaveKeySetting("forceSpeedUpIpPort", thisIp.Trim(new char[] { ';' }));
                    }
                    // Runs after every row, so this joined value overwrites the single-row
                    // "nets_Ips"+user key written above and combines all rows that share a user
                    // name.
                    foreach (var thiz in dicServerUserIpList)
                    {
                        if (thiz.Value.Count > 0)
                        {
                            var strPa = "nets_Ips" + thiz.Key;
                            SaveKeySetting(strPa, string.Join(";", thiz.Value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("ProccessNetShare加载配置出错", ex);
            }
        }
        /// <summary>
        /// Adds or overwrites, so the last value written for a key wins.
        /// </summary>
        static void SaveKeySetting(string keyStr, string valueStr)
        {
            if (!dicKeySetting.ContainsKey(keyStr))
            {
                dicKeySetting.Add(keyStr, valueStr);
            }
            else
            {
                dicKeySetting[keyStr] = valueStr;
            }
        }
        /// <summary>
        /// Returns a table parsed from hex-encoded XML, or null when hex is empty, no tmpDataSet
        /// root is found, or any step throws.
        /// </summary>
        public static DataTable GetBuyInfoTable(string hex)
        {
            try
            {
                if (!hex.IsEmpty())
                {
                    var bytes = ByteDataConverter.Instance.Hex2Byte(hex);
                    var bytes2 = bytes;
                    // Decoded with Encoding.Default, so the text depends on the platform's default
                    // encoding.
                    var strRes = Encoding.Default.GetString(bytes2);

                    var index1 = strRes.IndexOf("<tmpDataSet>");
                    var index2 = strRes.IndexOf("</tmpDataSet>");
                    // Keeps the text from the opening tag through the closing tag. Tags at 10 and
                    // 200 give length 200 - 10 + 13 = 203. If the opening tag is missing, index1
                    // is -1, Substring throws and the catch returns null.
                    var xmlStr = strRes.Substring(index1, index2 - index1 + "</tmpDataSet>".Length);
                    // Replaces the diffgr: and msdata: prefixes with spaces so that the markup
                    // loads without those namespace declarations.
                    xmlStr = xmlStr.Replace("diffgr:", " ")
                        .Replace("msdata:", " ");
                    XmlDocument xml = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities.
                    xml.XmlResolver = null;
                    xml.LoadXml(xmlStr);
                    var xn = xml.SelectSingleNode("/tmpDataSet");
                    if (xn != null)
                    {

                        DataTable dt = new DataTable();
                        // Columns are created from the first child element only; later rows add
                        // their values and names to the row without adding columns.
                        var flagHasCreateColum = false;
                        for (int i = 0; i < xn.ChildNodes.Count; i++)
                        {
                            var xnNew = xn.ChildNodes.Item(i);
                            string nameA = xnNew.Name;

                            var cmndr = new DataRow();
                            foreach (XmlNode xx in xnNew)
                            {
                                cmndr.objList.Add(xx.InnerText);
                                cmndr.objColunList.Add(xx.Name);
                                if (!flagHasCreateColum)
                                {
                                    var dc = new DataColumn();
                                    dc.ColumnName = xx.Name;
                                    dt.Columns.Add(dc);
                                }
                            }
                            flagHasCreateColum = true;
                            dt.Rows.Add(cmndr);
                        }
                        return dt;

                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("GetBuyInfoTable加载配置出错", ex);
            }
            // Reached on every failure path and when no tmpDataSet node is found.
            return null;
        }
        #endregion

       
        #region commfunciton

        public static string GetString(byte[] bts)
        {
            string result = "";
            return result;
        }
        #endregion

    }
    #endregion
}
