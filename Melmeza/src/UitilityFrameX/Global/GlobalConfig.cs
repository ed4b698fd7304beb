/*
 * Process-wide logging settings held in mutable static fields: how many days logs are kept, an
 * on/off switch for each log level and channel, SQL and developer logging switches, and a
 * DebugDevNum string; any code can change them while the program runs.
 */
namespace UitilityFrameX.Global
{
    /// <summary>
    /// 日志开关
    /// </summary>
    public class GlobalConfig
    {
        public static int LogKeepDay = 7;
        public static bool EnableLog = true;
        public static bool EnableDebugLog = true;
        public static bool EnableInfoLog = true;
        public static bool EnableErrorLog = true;
        public static bool IsLogSql = false;
        public static bool EnableDiagnostLog = false;
        public static bool EnableConsoleLog = false;
        public static bool EnableFatalLog = true;
        public static bool EnableAllDevLog = false;
        public static bool EnableDevLog = false;
        public static string DebugDevNum = "";
    }
}
