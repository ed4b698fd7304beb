/*
 * Holds cache, gzip and speed-up switches, each read by key through FileKeyValueEx with "False" as
 * the default and parsed by ToBoolTry when an instance is built.
 */
using System;

namespace NetComm.Cache
{
    public class CacheSettings
    {
        public static CacheSettings Instance = ST<CacheSettings>.Obj;
        public bool isEnableCache = "启用缓存".FileKeyValueEx(false.ToString()).ToBoolTry();
        public bool isEnableGzip = "启用压缩".FileKeyValueEx(false.ToString()).ToBoolTry();
        public bool isEnableSpeedUp = "启用加速".FileKeyValueEx(false.ToString()).ToBoolTry();
    }
}
