/*
 * Supplies a process-wide text encoding, used for reading config files, which is created on the
 * first read of Default and can be replaced through its setter. A module initializer registers the
 * code-page provider so that code page 936 is available on .NET Core.
 */
using System;

using System.Text;
using System.Runtime.CompilerServices;

namespace System
{
   public class Nat123Encoding
    {
        static Encoding defaultEncoding = null;

        /// <summary>
        /// 加载程序集时注册GBK/GB2312等代码页编码
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public static Encoding Default
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (defaultEncoding == null)
                {
                    try
                    {
                        defaultEncoding = Encoding.Default;
                        defaultEncoding = new Nat123GbkEncoding();
                        // Only the last successful assignment is kept, so normally the cached
                        // encoding is code page 936; if a step throws, the error is logged and
                        // Encoding.Default is used instead.
                        defaultEncoding = Encoding.GetEncoding(936);
                    }
                    catch (Exception e)
                    {
                        Loger.e("", e);
                        defaultEncoding = System.Text.Encoding.Default;
                    }

                }
                return defaultEncoding;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                defaultEncoding = value;
            }
        }
    }
    /// <summary>
    /// Both overrides only forward to UTF8Encoding, so this decodes bytes as UTF-8.
    /// </summary>
    public class Nat123GbkEncoding : UTF8Encoding
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetString(byte[] bytes)
        {
            var pp = base.GetString(bytes);
            return pp;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetString(byte[] bytes, int index, int count)
        {
            var pp = base.GetString(bytes,index,count);
            return pp;
        }
    }
}
