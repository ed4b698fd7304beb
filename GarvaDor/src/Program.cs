/*
 * Starts the service at program entry after attaching a process-wide handler that writes unhandled
 * exception details to a text file.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarvaDor
{
    public static class Program
    {
        /// <summary>
        /// Shared service instance that Main starts with a null argument.
        /// </summary>
        static Service1 mSerivice = new Service1();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Main(string[] CmdArgs)
        {
            try
            {
                //创建一个全局的异常处理函数
                System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                // Started only after the handler is attached, and an exception thrown directly
                // here is logged by the catch below.
                mSerivice.OnStart(null);
            }
            catch (Exception ex)
            {
                System.Loger.e("添加全局异常处理出错", ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Null when the thrown object is not an Exception.
            Exception ex = e.ExceptionObject as Exception;

            string sLog = String.Format("nat123服务是否终止:{0}\r\n异常信息:{1}\r\n堆栈信息:{2}\r\n",
                                           e.IsTerminating, ex.Message, ex.StackTrace);
            System.ExtFunction.SaveFileValueByKeyAndType("UnhandledException", sLog, ".txt");
        }
    }
}
