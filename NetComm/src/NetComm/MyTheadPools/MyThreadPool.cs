/*
 * Runs caller work off the calling thread, either on a new dedicated background thread per item or
 * on the shared .NET thread pool. QueueUserWorkItem adapts a WaitCallback onto the
 * dedicated-thread path. Each wrapper catches exceptions from the callback and logs them through
 * Loger.e, so a failing callback is not left unhandled on its thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;

namespace NetComm.MyTheadPools
{
    public class MyThreadPool
    {
        List<Thread> threads = new List<Thread>();

        /// <summary>
        /// 线程池使用线程队列
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueUserWorkItem(WaitCallback waitCallBack)
        {
            QueueUserWorkItem2Thead(()=>
            {
                try
                {
                    // No caller state is taken, so a fresh object is passed only to satisfy the
                    // WaitCallback signature.
                    waitCallBack.Invoke(new object());
                }
                catch (Exception ex)
                {
                    Loger.e("QueueUserWorkItem的线程中出现异常", ex);
                }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueUserWorkItem2Thead(Action action)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    Loger.e("QueueUserWorkItem2Thead的线程中出现异常", ex);
                }
            });
            // A background thread does not keep the process alive when foreground threads end.
            thread.IsBackground = true;
            thread.Start();            
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueUserWorkItem2TheadPool(WaitCallback waitCallBack)
        {
            // The single-argument overload passes null as state, so the callback receives null in
            // e.
            ThreadPool.QueueUserWorkItem((e) =>
            {
                try
                {
                    waitCallBack.Invoke(e);                    
                }
                catch (Exception ex)
                {
                    Loger.e("QueueUserWorkItem2Thead的线程中出现异常", ex);
                }
            });            
        }
    }
}
