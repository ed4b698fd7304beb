/*
 * Caches the byte forms of marker strings, so protocol code can search raw buffers without
 * re-encoding text on each call. GetByName builds the bytes once per name, encoding and inversion
 * flag, stores them in an instance dictionary under a lock, and returns the same array on later
 * calls. The fixed fields and the two extra classes hold common HTTP markers, precomputed in UTF-8
 * or with the other encoding class's Default encoder.
 */
namespace NetComm.ByteLib
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// 2015年12月16日14:51:16
    /// StaticByteText：字节库。
    /// 功能：内存中存一份字节的字符串(指定编码指定密匙)。
    /// </summary>
    public class StaticByteText
    {
        public static StaticByteText Instance = ST<StaticByteText>.Obj;

        private Dictionary<string, byte[]> dictionaryBytes = new Dictionary<string, byte[]>();

        /// <summary>
        /// The lock is static, so one lock guards every instance's dictionary. The key check and
        /// the Add must both stay inside it, or two threads could add the same key and Add would
        /// throw.
        /// </summary>
        static System.Object lockThisLock = new System.Object();
        //线程锁防止重复。
        public byte[] GetByName(string name, Encoding encode = null, bool isEncode = false)
        {
            lock (lockThisLock)
            {

                // The key is the name plus the encoding's WebName plus an encode suffix. A null
                // encoding adds nothing even though UTF-8 is used, so GetByName(x) and
                // GetByName(x, Encoding.UTF8) are cached separately under x and x followed by
                // utf-8.
                string addencode = encode == null ? "" : encode.WebName;
                if (isEncode)
                {
                    addencode = addencode + "encode";
                }
                if (!dictionaryBytes.ContainsKey(name + addencode))
                {
                    if (encode == null)
                    {
                        encode = Encoding.UTF8;
                    }

                    byte[] nameBytes = encode.GetBytes(name);
                    if (isEncode)
                    {
                        // Uses the same bit inversion as ByteDecodeEncode.Encode, so these bytes
                        // match payloads inverted by it.
                        for (int i = 0; i < nameBytes.Length; i++)
                        {
                            nameBytes[i] = (byte)(~nameBytes[i]);

                        }
                    }
                    dictionaryBytes.Add(name + addencode, nameBytes);

                    // The cached array itself is returned, so a caller that modifies it changes
                    // what later callers receive.
                    return nameBytes;
                }
                else
                {
                    return dictionaryBytes[name + addencode];
                }
            }
        }

        /// <summary>
        /// These are built per instance and are separate from the GetByName cache.
        /// </summary>
        public byte[] btsHost = Encoding.UTF8.GetBytes("\r\nHost:");
        public byte[] btsGet = Encoding.UTF8.GetBytes("GET");
        public byte[] btsPost = Encoding.UTF8.GetBytes("POST");
        public byte[] btsProxy = Encoding.UTF8.GetBytes("X_FORWARDED_FOR");
        public byte[] btsNewLine = Encoding.UTF8.GetBytes("\r\n");
        public byte[] bts2NewLine = Encoding.UTF8.GetBytes("\r\n\r\n");

        public byte[] btsContentType = Encoding.UTF8.GetBytes("\r\nContent-Type:");
    }


    public class StaticByteTextUTF8
    {
        public byte[] btsHost = Encoding.UTF8.GetBytes("\r\nHost:");
        public byte[] btsGet = Encoding.UTF8.GetBytes("GET");
        public byte[] btsPost = Encoding.UTF8.GetBytes("POST");
        public byte[] btsProxy = Encoding.UTF8.GetBytes("X_FORWARDED_FOR");
        public byte[] btsNewLine = Encoding.UTF8.GetBytes("\r\n");
        public byte[] bts2NewLine = Encoding.UTF8.GetBytes("\r\n\r\n");

        public byte[] btsContentType = Encoding.UTF8.GetBytes("\r\nContent-Type:");
    }

    public class StaticByteTextGBK
    {
        /// <summary>
        /// Holds the same markers as StaticByteTextUTF8, but encoded by the Default encoder of the
        /// other encoding class.
        /// </summary>
        public byte[] btsHost = Nat123Encoding.Default.GetBytes("\r\nHost:");
        public byte[] btsGet = Nat123Encoding.Default.GetBytes("GET");
        public byte[] btsPost = Nat123Encoding.Default.GetBytes("POST");
        public byte[] btsProxy = Nat123Encoding.Default.GetBytes("X_FORWARDED_FOR");
        public byte[] btsNewLine = Nat123Encoding.Default.GetBytes("\r\n");
        public byte[] bts2NewLine = Nat123Encoding.Default.GetBytes("\r\n\r\n");

        public byte[] btsContentType = Nat123Encoding.Default.GetBytes("\r\nContent-Type:");
    }
}
