namespace NetComm
{
    /// <summary>
    /// 设置文件的键名
    /// </summary>
    public class FileConfigKeys
    {
        /// <summary>
        /// 映射的内网地址不能是这些地址（127.0.0.1除外）
        /// </summary>
        public const string IpAvoid = "ipAvoid";
    }
}
