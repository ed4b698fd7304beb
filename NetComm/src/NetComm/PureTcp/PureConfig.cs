/*
 * Holds forwarding configuration. PureConfig carries a heartbeat byte pattern in plain and
 * bit-inverted form, a list of ConfigItem entries and two lookup maps that start empty. ConfigItem
 * is a plain record of an inside address and port (inip, inport), an outside site and port
 * (outSite, outport), settings mostly kept as strings, and byte counters, limits and times; IpPort
 * names one extra address. The constructor builds the heartbeat encodings and fills outInList with
 * two sample items, one of which nests two sub-site items.
 */
using Melmeza.UitilityFrame.Tools;
using System;
using System.Collections.Generic;
using System.Text;
using UitilityFrameX;


namespace NetComm.PureTcp
{
    public class PureConfig
    {

        /// <summary>
        /// heartArray is readonly as a reference, but its elements can still be changed.
        /// heartArrayEncode starts as a separate array with the same nine values, and the
        /// constructor replaces each with its bitwise complement, so 26 becomes 229.
        /// </summary>
        public readonly byte[] heartArray = new byte[] { 26, 42, 58, 74, 90, 106, 122, 138,170 };
        public byte[] heartArrayEncode = new byte[] { 26, 42, 58, 74, 90, 106, 122, 138, 170 };
        /// <summary>
        /// Both strings are built in the constructor from heartArray, not from the inverted copy:
        /// heartString as hex text, heartStringEncoding as the bytes read through
        /// Nat123Encoding.Default.
        /// </summary>
        public String heartString;
        public String heartStringEncoding;
        public bool isEanbleEncode =true;
        /// <summary>
        /// Static, so one lock object is shared by every PureConfig instance.
        /// </summary>
        public static object changeConfigLock = new object();

        public PureConfig()
        {

            // The loop stays within the array, so the catch only logs; because the two arrays are
            // separate, inverting heartArrayEncode leaves heartArray unchanged.
            try
            {
                for (int i = 0; i < heartArrayEncode.Length; i++)
                {
                    heartArrayEncode[i] = (byte)~heartArrayEncode[i];
                }

            }
            catch (Exception e)
            {
                Loger.e("心跳包加mi出错", e);
            }

            heartString = UitilityFrameX.Tools.ByteDataConverter.Instance.Byte2Hex(heartArray, 0);
            heartStringEncoding = Nat123Encoding.Default.GetString(heartArray);



            // Only webSiteItem and portItem go into outInList; subSiteItem1 and subSiteItem2 are
            // reached only through webSiteItem.otherUserConfigItemList.
            ConfigItem webSiteItem = new ConfigItem()
            {
                name = "galdaza",
                inip = "192.168.1.240",
                inport = "80",
                outSite = "http://www.site-one.example",
                outport = "80",
                userName = "user-a",
            };

            ConfigItem portItem = new ConfigItem()
            {
                name = "公众信息平台",

                inip = "192.168.1.240",
                inport = "168",


                outSite = "http://www.site-one.example",
                outport = "1005",
                userName = "user-a",
                isWeb = "false"
            };

            portItem.notConnectMsg = "网站好似没有开启喔";



            ConfigItem subSiteItem1 = new ConfigItem()
            {
                name = "sub-jp",

                inip = "192.168.1.240",
                inport = "80",


                outSite = "www.site-two.example",
                outport = "80",
                userName = "user-c"
            };

            ConfigItem subSiteItem2 = new ConfigItem()
            {
                name = "sub-jp",

                inip = "192.168.1.240",
                inport = "168",


                outSite = "bbs.site-two.example",
                outport = "80",
                userName = "user-c"
            };

            // true.ToString() yields "True" with a capital T, while portItem below is given the
            // literal "true", so the two spellings coexist in this flag.
            subSiteItem1.isServerNat = true.ToString();
            subSiteItem2.isServerNat = true.ToString();

            // Each sub-site gets a one-entry list whose only address is a loopback port marked as
            // main.
            subSiteItem1.outOtherNatIpPortList = new List<IpPort>() { new IpPort { ip = "127.0.0.1", port = "168", isMain = "true" } };
            subSiteItem2.outOtherNatIpPortList = new List<IpPort>() { new IpPort { ip = "127.0.0.1", port = "81", isMain = "true" } };


            subSiteItem1.notConnectMsg = "子站1";
            subSiteItem2.notConnectMsg = "子站2";
            webSiteItem.otherUserConfigItemList.Add(subSiteItem1);
            webSiteItem.otherUserConfigItemList.Add(subSiteItem2);


            outInList.Add(webSiteItem);


            // Both portItem lists hold one non-main entry followed by one main entry.
            portItem.outOtherNatIpPortList = new List<IpPort>
            {
                new IpPort{ ip="192.168.1.240",port="166",isMain="false"},
                new IpPort{ ip="192.168.1.20",port="21",isMain="true"},
            };
            portItem.inOtherNatIpPortList = new List<IpPort>
            {
                new IpPort{ ip="192.168.1.240",port="168",isMain="false"},
                new IpPort{ ip="192.168.1.240",port="80",isMain="true"},
            };
            portItem.isServerNat = "true";
            // outInList now holds two items, webSiteItem then portItem, in that order.
            outInList.Add(portItem);

        }
        /// <summary>
        /// 外网地址列表
        /// </summary>
        public List<ConfigItem> outInList = new List<ConfigItem>();


        /// <summary>
        /// Static, so all instances share this lock even though dicHostName2ConfigItem itself
        /// belongs to each instance.
        /// </summary>
        public static object dicHostName2ConfigItemLock = new object();






        /// <summary>
        /// 按域名对应
        /// </summary>
        public Dictionary<string, ConfigItem> dicHostName2ConfigItem = new Dictionary<string, ConfigItem>();

        /// <summary>
        /// 按端口对应
        /// </summary>
        public Dictionary<string, ConfigItem> dicPort2ConfigItem = new Dictionary<string, ConfigItem>();
    }
    /// <summary>
    /// Every field is public and set inline. Most yes/no settings are strings such as "true" and
    /// "false", while a few are bool, so the string ones are compared as text and "True" from
    /// bool.ToString() differs from "true".
    /// </summary>
    public class ConfigItem
    {

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, a new value for each ConfigItem created.
        /// </summary>
        public string id = System.Guid.NewGuid().ToString("N");

        public string name;

        /// <summary>
        /// 服务器提示信息，未能正常
        /// </summary>
        public string notConnectMsg = "  <a href='http://www.portal.example' >nat123提醒你：该域名未被使用(www.portal.example)</a>";
        public string notConnectHtml = "";
        public string busyMsg = " <a href='http://www.portal.example' >nat123提醒你：该域名未被使用(www.portal.example)</a>";



        public string inip;
        public string isWeb = "true";
        public string inport;


        public string outSite;
        public string outport;

        public string userName;

        /// <summary>
        /// 是否当主机未连接设备，监听内部端口，用于二级域名转发
        /// </summary>
        public string isListenWhenNotConnect = "true";
        public string isEanble = "true";

        public string isEnableServerCache = "false";

        /// <summary>
        /// 开子站包括泛域名的情况,用于用户对应机器
        /// 指向此用户的其他用户
        /// </summary>

        public List<ConfigItem> otherUserConfigItemList = new List<ConfigItem>();


        /// <summary>
        /// 是否允许多机
        /// </summary>
        public string isServerNat = "false";


        public string isClientNat = "false";


        /// <summary>
        /// 这里是从机，当二级域名布置多台机器时使用我的主机向它发数据包
        /// 给予nat机包含的机器
        /// </summary>
        public List<IpPort> outOtherNatIpPortList = new List<IpPort>();

        /// <summary>
        /// 这里是从机，当二级域名布置多台机器时使用我的从机数据包向它发数据
        /// </summary>
        public List<IpPort> inOtherNatIpPortList = new List<IpPort>();

        /// <summary>
        /// secondByteMax starts at 102400 (1024 * 100), the other ...ByteMax limits at 0, and the
        /// ...Byte1 fields at -1.
        /// </summary>
        public long secondByteMax = 1024 * 100;
        public long secondByte1 = -1;
        public long minByte1 = -1;
        public long hourByte1 = -1;
        public long dayByte1 = -1;
        public long monthByte1 = -1;
        public long yearByte1 = -1;
        public long totalByte1 = -1;


        /// <summary>
        /// The ...Last fields and the running ...Byte totals all start at 0.
        /// </summary>
        public long secondLast = 0;
        public long minLast = 0;
        public long hourLast = 0;
        public long dayLast = 0;
        public long monthLast = 0;
        public long yearLast = 0;


        public long secondByte = 0;
        public long minByte = 0;



        public long hourByte = 0;
        public long dayByte = 0;
        public long monthByte = 0;
        public long yearByte = 0;
        public long totalByte = 0;
        public long minByteMax = 0;
        public long hourByteMax = 0;
        public long dayByteMax = 0;
        public long monthByteMax = 0;
        public long yearByteMax = 0;
        public long totalByteMax = 0;
        public DateTime byteLastUpdateTime = DateTime.Now;

        public string tag="";
        public string tagIp = "";
        public string visitSiteName = "";

        /// <summary>
        /// 0代表不使用
        /// 1代表使用
        /// </summary>
        public string useIpIndex = "0";



        public string showAdIndex = "-1";

        /// <summary>
        /// The same version number is kept as text and as a float.
        /// </summary>
        public string version = "windows1.6";
        public float versionDouble = 1.6f;
        /// <summary>
        /// 即用于主机
        /// </summary>
        public bool is80WebServer = false;


        public DateTime lastActivieTime = DateTime.Now;

        /// <summary>
        /// 网站域名列表
        /// </summary>
        public List<string> webSiteList = new List<string>();

        public bool isDisable = false;


        public bool isAdmin = false;


        public bool boolWeb = false;


        public bool boolNotLoginTextStartTime = false;
        public bool boolNotLoginHtmlStartTime = false;

        /// <summary>
        /// 赠送使用，开头是nrkid_之类
        /// </summary>
        public string hardId = "";

        /// <summary>
        /// 进行黑洞时间
        /// </summary>
        public DateTime blackHodeTime = DateTime.MinValue;

        public int lastIpCount = 0;

        public bool hasSave = true;


        /// <summary>
        /// Takes the minute, 0 to 59, at the moment the item is created.
        /// </summary>
        public int currentMin = DateTime.Now.Minute;
        /// <summary>
        /// 当前一分钟连接次数
        /// </summary>
        public int currentMinConnectCount = 0;
        /// <summary>
        /// 上一分钟连接次数
        /// </summary>
        public int lastMinConnectCount = 0;
        /// <summary>
        /// 连接次数进行黑洞时间
        /// </summary>
        public DateTime connectblackHodeTime = DateTime.MinValue;






        public List<String> ipList = new List<String>();
        public int lastNatIpCount = 0;
        /// <summary>
        /// 进行黑洞时间
        /// </summary>
        public DateTime ipblackHodeTime = DateTime.MinValue;


        /// <summary>
        /// Times set to DateTime.MinValue lie before any real timestamp, so a comparison with
        /// DateTime.Now always finds them in the past.
        /// </summary>
        public DateTime ipClearHodeTime = DateTime.MinValue;

        public DateTime lastSendConnectHodeTime = DateTime.MinValue;
        public DateTime lastSendIpHodeTime = DateTime.MinValue;
        public DateTime lastSendIpClearTime = DateTime.MinValue;

        public DateTime startClearTime = DateTime.MinValue;
        public bool isEnableKuaiZhao = false;

        public bool isEnableSession = true;

        public DateTime lastFlowClearTime;
        public int lastFlowClearLine;
        public int lastFlowClearNum;

        public DateTime lastFlowDisableTime;
        public int lastFlowDisableLine;
        public int lastFlowDisableNum;
        public string newPortTypeInt;
        public string newPortTypeStr;
        public string newPortUser;
        public string natCname;
        public string adminUser = "";

        public int isDisableAutoKuaiZhao = 0;



        public string isVisitorMode;
        public string visitorIp;
        public int idInt;

        public DateTime lastDnsAnalyseTime;

        public bool isNat123Vip = false;


        public string lastestVisitSiteName;

        public int isHideKuaiZhaoText = 0;
    }
    /// <summary>
    /// isMain is a string defaulting to "false"; each sample list in PureConfig marks exactly one
    /// entry "true".
    /// </summary>
    public class IpPort
    {

        public string ip;
        public string port;
        public string isMain = "false";
        public IpPort()
        {
        }
    }

   
}
