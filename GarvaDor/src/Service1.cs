/*
 * Runs the client as a long-lived service: it sets up logging and the control channel, starts the
 * background tunnel work, then keeps OnStart blocked, checking every 10 seconds, until the saved
 * encodeInfo login is empty.
 */
using System;
using System.Runtime.CompilerServices;
using nat123client;

namespace GarvaDor
{
    /// <summary>
    /// 服务：启动MainService，已保存登录信息时保持运行
    /// </summary>
    public class Service1
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStart(string[] args)
        {
            new MainActivity().OnCreate();
            new MainService().OnStartCommand(null, null, 0);
            while (!ExtFunction.IsEmpty(ExtFunction.RealFileKeyValue("encodeInfo", ".ec")))
            {
                System.Threading.Thread.Sleep(10000);
            }
            Loger.i("没有登录信息,服务退出");
        }
    }
}
