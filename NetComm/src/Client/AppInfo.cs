using NetComm.Biz;

namespace nat123client
{
    /// <summary>
    /// 程序信息
    /// </summary>
    public class AppInfo
    {
        public class VersionInfo
        {
            /// <summary>
            /// 版本文字
            /// </summary>
            public static string text = BizCommonFunction.version;
        }
    }
}
