/*
 * Runs queued actions one at a time on a background thread. The constructor hands DoWorkStart to
 * the thread pool, and it loops forever: it sleeps for doWorkSleepSeconds, takes at most one
 * action from the queue, runs it and logs any exception. Enque, Deque and the periodic trim all
 * lock on the same key object, so producers on other threads can add work while the loop runs.
 * About every 61 passes the loop logs the queue length and drops all pending work if more than
 * 1000 items are waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melmeza.UitilityFrame.CommonTools
{
    /// <summary>
    /// 流水线队列,一件件事顺序执行,执行需要耗费时间
    /// </summary>
    public class DoWorkInQue
    {
        /// <summary>
        /// Plain Queue, which is not thread-safe on its own, so every Enqueue, Dequeue and Clear
        /// goes through lock(key).
        /// </summary>
        Queue<System.Action> deque = new Queue<System.Action>();
        public string workQueName = "流水线队列";
        /// <summary>
        /// 每次执行时间间隔秒数,默认1秒
        /// </summary>
        public int doWorkSleepSeconds = 1;
        public DoWorkInQue()
        {
            // Each instance takes one pool thread for its whole life, because DoWorkStart never
            // returns.
            ThreadPool.QueueUserWorkItem(doWorkinsetque);
        }
        object key = new object();
        int logCount = 0;
        /// <summary>
        /// 开始工作
        /// </summary>
        public  void DoWorkStart()
        {
            while (true)
            {
                try
                {
                    // The sleep comes before the dequeue, so throughput is at most one action per
                    // interval: with the default of 1 second, no more than 60 actions run per
                    // minute.
                    Java.Lang.Thread.Sleep(doWorkSleepSeconds*1000);
                    // Keeps the interval at 1 second or more for later passes.
                    if (doWorkSleepSeconds < 1) doWorkSleepSeconds = 1;
                    // Deque returns null on an empty queue, and that pass just counts toward the
                    // log cycle.
                    Action action = Deque();
                    if (action != null)
                    {
                        // Errors from the action are caught here so that one failing job never
                        // stops the loop.
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            System.Loger.e(workQueName+"流水线队列处理出错", ex);
                        }
                    }

                    logCount++;
                    // The check is greater than 60, so this runs on every 61st pass, which is
                    // about once a minute at the default interval, whether or not work ran.
                    if (logCount > 60)
                    {
                        logCount = 0;
                        System.Loger.i(workQueName+"流水线队列当前任务数"+ deque.Count);
                        lock (key)
                        {
                            if (deque.Count > 1000)
                            {
                                // Pending actions are dropped without running; only this log line
                                // records it.
                                deque.Clear();
                                System.Loger.i(workQueName+"流水线队列清空任务");
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The outer catch keeps the endless loop alive after any unexpected error.
                    System.Loger.e(workQueName+"DoWorkStart出错", ex);
                }
            }
        }
        /// <summary>
        /// 入队
        /// </summary>
        /// <param name="work"></param>
        public void Enque(System.Action work)
        {
            lock (key)
            {
                deque.Enqueue(work);
            }
        }
        /// <summary>
        /// 出队
        /// </summary>
        public Action Deque()
        {
            lock (key)
            {
                if (deque.Count > 0) return deque.Dequeue();
                else return null;
            }
        }
        void doWorkinsetque(object a)
        {
            DoWorkStart();
        }

    }
}
