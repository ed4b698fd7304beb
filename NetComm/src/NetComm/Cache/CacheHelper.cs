/*
 * Exposes a shared instance from ST<CacheHelper>.Obj with packet and file cache methods.
 * CheckCache returns null and both save methods have empty bodies, so nothing is stored or
 * returned.
 */
using System;

namespace NetComm.Cache
{
    public class CacheHelper
    {
        public static CacheHelper Instance = ST<CacheHelper>.Obj;
        public void SaveCache(string connectId, int packetIndex, DateTime packetDateTime, byte[] bts)
        {
            
        }

        public byte[] CheckCache(string fileFullPath, byte[] modifyTime, byte[] etags)
        {
            return null;
        }
        public void SaveFileCache(string fileFullPath, byte[] modifyTime, byte[] etags, byte[] datas)
        {

        }
        
    }
}
