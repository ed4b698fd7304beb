/*
 * Turns objects into bytes and back with BinaryFormatter, and gzip-compresses and decompresses
 * byte arrays with GZipStream. Each pair is meant to be used as inverses, e.g. ObjectToByteArray
 * then Compress, and later Decompress then ByteArrayToObject. The two gzip methods check a flag
 * through ExtFunction.FileKeyValueEx on every call and, when it reads as true, log the sizes
 * before and after and the elapsed milliseconds. On failure they log and hand back the input
 * unchanged instead of throwing, unless Decompress is told otherwise.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression; 
namespace Melmeza.UitilityFrame.Tools
{
    public class ByteSerial
    {
        /// <summary>
        /// 对象转额为二进制
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static byte[] ObjectToByteArray(object o)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter m = new BinaryFormatter();
            // The whole object graph must be marked [Serializable]; a SerializationException is
            // not caught here and reaches the caller.
            m.Serialize(ms,o);
            ms.Close();
            // MemoryStream.ToArray still returns the written bytes after Close, so closing before
            // copying loses nothing.
            return ms.ToArray();
        }
        /// <summary>
        /// 二进制转成对象
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static object ByteArrayToObject(byte[] b)
        {
            // Reads from the start of b; a null array or bytes that are not a BinaryFormatter
            // stream throw out of this method, since nothing here catches them.
            MemoryStream ms=new MemoryStream(b,0,b.Length);
            BinaryFormatter m = new BinaryFormatter();
            object o=m.Deserialize(ms);
            return o;

        }



        //压缩
        public static byte[] Compress(byte[] data)
        {

            try
            {

                DateTime start =DateTime.Now;

                MemoryStream ms = new MemoryStream();

                // leaveOpen is true so ms survives the gzip stream's Close, which is what writes
                // the final gzip block and footer; ToArray therefore has to come after that Close.
                GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);

                compressedzipStream.Write(data, 0, data.Length);

                compressedzipStream.Close();
                compressedzipStream.Dispose();

                byte[] dat = ms.ToArray();
                ms.Close();
                ms.Dispose();
                // The flag is read on every call with a default of "true", so logging is on unless
                // the configured value parses as false.
                if (ExtFunction.ToBoolTry(ExtFunction.FileKeyValueEx("debug显示压缩前后", "true", ".txt")))
                {
                    Loger.d(string.Format("压缩前{0}压缩后{1}用时{2}", data.Length, dat.Length, (DateTime.Now - start).TotalMilliseconds));
                }
                return dat;
            }
            catch(System.Exception ex)
            {
                Loger.e("Compress", ex);
                // Returns the uncompressed input on failure, and the caller cannot tell;
                // Decompress of such bytes then fails and, without throwError, also returns its
                // input, so the round trip still gives back the original data.
                return data;
            }
        }

        /// <summary>
        /// 解压缩一个二进制数组
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] Decompress(byte[] data, bool throwError=false)
        {
            try
            {
                DateTime start = DateTime.Now;
                MemoryStream tempms = new MemoryStream();
                tempms.Write(data, 0, data.Length);
                // The position is reset to 0 after writing, otherwise the gzip reader would start
                // at the end and read nothing.
                tempms.Position = 0;

                GZipStream compressedzipStream = new GZipStream(tempms, CompressionMode.Decompress, true);

                // Output is pulled in chunks of up to 1024 bytes until Read returns 0; e.g. 2500
                // decompressed bytes might arrive as 1024, 1024, 452 and then 0.
                byte[] buffer = new byte[1024];
                MemoryStream outBuffer = new MemoryStream();
                
                int len = compressedzipStream.Read(buffer, 0, buffer.Length);

                while (len > 0)
                {
                    outBuffer.Write(buffer, 0, len);
                    len = compressedzipStream.Read(buffer, 0, buffer.Length);
                }

                compressedzipStream.Close();
                compressedzipStream.Dispose();
                tempms.Close();
                tempms.Dispose();
              byte[]  datgot = outBuffer.ToArray();
                outBuffer.Close();
                outBuffer.Dispose();
                if (ExtFunction.ToBoolTry(ExtFunction.FileKeyValueEx("debug显示压缩前后", "true", ".txt")))
                {
                    Loger.d(string.Format("解压缩前{0}解压缩后{1}用时{2}", data.Length, datgot.Length, (DateTime.Now - start).TotalMilliseconds));
                }
                return datgot;

            }
            catch (System.Exception ex)
            {
                Loger.e("Decompress", ex);
                // With throwError true the original exception is rethrown with its stack;
                // otherwise the input comes back as is, so data that was never gzipped passes
                // through unchanged.
                if (throwError)
                {
                    throw;
                }
                return data;
            }
        }
    }
}
