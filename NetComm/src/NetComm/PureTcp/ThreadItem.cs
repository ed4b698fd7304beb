/*
 * Worker for ProccessWorkQueue: each ThreadItem owns one background thread that repeatedly drains
 * the queue through Deque and runs each job's action. The thread sleeps 50 ms whenever the queue
 * is empty or after 5000 jobs in one pass. Exceptions from jobs are logged and do not stop the
 * thread.
 */
using System;
using System.Threading;
namespace NetComm.PureTcp
{
    public class ThreadItem
    {
        public ProccessWorkQueue work;
        public Thread t;
        public DateTime lastDoWorkTime = DateTime.Now;
        public int index = 0;
        public ThreadItem(ProccessWorkQueue work)
        {
            this.work = work;
        }
        /// <summary>
        /// The null check ensures that repeated calls start only one thread.
        /// </summary>
        public void Start()
        {
            if (t == null)
            {
                t = new Thread(DoWork);
                t.IsBackground = true;
                t.Start();
            }
        }
        private void DoWork()
        {
            while (true)
            {
                try
                {
                    DoChekWork();
                }
                catch (Exception ex)
                {
                    Loger.e("***qu**DoWork出错", ex);
                }
                Java.Lang.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Returns when Deque yields null or after 5000 jobs, so DoWork's 50 ms sleep comes between
        /// bursts. Each job's exception is caught on its own, and the loop moves on to the next
        /// job.
        /// </summary>
        private void DoChekWork()
        {
            int tryCount = 0; ;
            while (tryCount<5000)
            {
                WorkItem item = work.Deque();
                if (item != null)
                {
                    try
                    {
                        if (item.action != null)
                        {
                            if (work.isEnableCounter)
                            {
                                work.statistic.CalCount();
                            }
                            item.action();
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.e("***qu**线程中执行动作"+item.name+"出错", ex);
                    }
                   
                }
                else
                {
                    break;
                }
                tryCount++;
               
            }
        }
    }
}
