/*
 * Runs jobs on a lazily started pool of worker threads. Jobs with runTicks 0 go straight into
 * actionQueue, while others wait in actionList until DateTime.Now.Ticks passes their waitTicks.
 * The first enqueue runs CheckStart, which creates statistic, numbers the queue and calls Start;
 * Start launches a supervisor thread and the CheckWaitWorkList promoter. The supervisor adds at
 * most one ThreadItem per pass while jobs are pending, and never removes workers. Workers take
 * jobs through Deque. lockObj guards both collections for enqueueing, dequeueing, promotion and
 * the uid duplicate check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using NetComm.MyTheadPools;

namespace NetComm.PureTcp
{
    /// <summary>
    /// 工作动作
    /// </summary>
    public class WorkItem
    {
        public string name = "";
        public Action action;
        /// <summary>
        /// An absolute DateTime tick count compared with DateTime.Now.Ticks; 0 means run
        /// immediately.
        /// </summary>
        public long waitTicks;
        /// <summary>
        /// Checked for duplicates only by EnqueWithUid; Enque(Action, ...) leaves it null.
        /// </summary>
        public string uid;
    }

    public class ProccessWorkQueue 
    {
        /// <summary>
        /// Created from the first job's name at start unless assigned beforehand; workers call it
        /// directly when isEnableCounter is set.
        /// </summary>
        public WorkStatistic statistic; 
        /// <summary>
        /// Overwritten by every Enque(Action, ...) and EnqueWithUid call, so the latest caller's
        /// flag applies to all jobs run afterward.
        /// </summary>
        public bool isEnableCounter = false;
        private int queueNumber = 0;
        public string workName = "";
        public object lockObj = new object();
        /// <summary>
        /// Serializes CheckStart so that the statistic setup and Start happen once per instance.
        /// </summary>
        public object lockObjCheckStart = new object();
        /// <summary>
        /// 马上运行动作
        /// </summary>
        public Queue<WorkItem> actionQueue = new Queue<WorkItem>();
        /// <summary>
        /// 等待动作队列，会自动检测时间到了就运行
        /// </summary>
        public List<WorkItem> actionList = new List<WorkItem>();
        /// <summary>
        /// 工作线程
        /// </summary>
        public List<ThreadItem> threadList = new List<ThreadItem>();

        private bool isStart = false;
        private Thread queueThread;
        /// <summary>
        /// One minute, the interval of the periodic status log.
        /// </summary>
        long ticksToLogQueue = DateTime.Now.Ticks + TimeSpan.TicksPerMinute;
        /// <summary>
        /// Static counter shared by all instances; queueNumber takes the next value when a queue
        /// first starts.
        /// </summary>
        private static int count=0; 
        /// <summary>
        /// When greater than zero, used as the exact worker cap, bypassing the 5..500 clamp applied
        /// to the configured value.
        /// </summary>
        public int queueThreadCount = 0;
        public int GetActionQueueCount()
        {
            return actionQueue.Count;
        }
        public int GetActionListCount()
        {
            return actionList.Count;
        }
        public int GetThreadListCount()
        {
            return threadList.Count;
        }
       
        /// <summary>
        /// 将工作流合队尾
        /// </summary>
        /// <param name="work"></param>
        public void Enque(WorkItem work)
        {
            // The queue is started before the job is added; the supervisor's 3-second initial
            // sleep leaves time for the add.
            CheckStart(work);
            lock (lockObj)
            {
                 
                actionQueue.Enqueue(work);
            }
        }

        /// <summary>
        /// 将工作流合队尾
        /// </summary>
        /// <param name="work"></param>
        public void EnqueList(WorkItem work)
        {
            CheckStart(work);
            lock (lockObj)
            {
                 
                actionList.Add(work);
            }
        }
        private void CheckStart(WorkItem work)
        {
            lock (lockObjCheckStart)
            {
                if (!isStart)
                {
                    if (statistic == null)
                    {
                        statistic = new WorkStatistic(work.name); 
                        statistic.workName = work.name;
                    }
                   
                    workName = work.name; 
                    // Numbers queues in the order they start; for example, the third queue to
                    // start gets 3.
                    queueNumber = ++count;
                    isStart = true;
                    Start();
                }
           
            }
        }
        /// <summary>
        /// Counts only when counting is enabled and a statistic exists.
        /// </summary>
        public  void CalCount()
        {
            if (isEnableCounter)
            {
                if (statistic != null)
                {
                    statistic.CalCount();
                }
            }
        }
        /// <summary>
        /// 当uid存在时，不再加入队列 
        /// </summary>
        public void EnqueWithUid(Action work, string name, string uid, long runTicks = 0, bool isEnableCounter = true)
        {
             

            // Duplicate check by uid across both queues; an empty uid skips the check. The check
            // copies the collections under lockObj, and a failure during it is logged and the job
            // is still queued.
            if (!ExtFunction.IsEmpty(uid))
            {
                try
                {
                    List<WorkItem> allList = new List<WorkItem>();
                    //去重检测

                    lock (lockObj)
                    {
                        if (actionQueue.Count > 0)
                        {
                            // Snapshots the immediate queue in FIFO order; waiting jobs are
                            // appended after it.
                            allList = actionQueue.ToList();
                        }
                        if (actionList.Count > 0)
                        {
                            allList.AddRange(actionList);
                        }
                    }
                    foreach (WorkItem item in allList)
                    {
                        if (item.uid == uid)
                        {
                            Loger.i("已存在重复的任务" + uid);
                            return;
                        }

                    }
                }
                catch (Exception ex)
                {
                    Loger.e("EnqueWithUid出错", ex);
                }
            }
            this.isEnableCounter = isEnableCounter;
             
            {
                WorkItem workItem = new WorkItem();
                workItem.action = work;
                workItem.waitTicks = runTicks;
                workItem.name = name;
                workItem.uid = uid;
                if (runTicks == 0)
                {
                    Enque(workItem);
                }
                else
                {
                    EnqueList(workItem);
                }
            }
        }
 
        /// <summary>
        /// Never checks for duplicates. A future run time is given as absolute ticks, e.g.
        /// DateTime.Now.Ticks + 10 * TimeSpan.TicksPerSecond for ten seconds ahead. A nonzero value
        /// already in the past still goes to actionList and is promoted on the next 50 ms scan.
        /// </summary>
        public void Enque(Action work, string name = "", long runTicks = 0, bool isEnableCounter = true)
        {
            this.isEnableCounter = isEnableCounter;
             
            {
                WorkItem workItem = new WorkItem();
                workItem.action = work;
                workItem.waitTicks = runTicks;
                workItem.name = name;
                if (runTicks == 0)
                {
                    Enque(workItem);
                }
                else
                {
                    EnqueList(workItem);
                }
            }
        }
        /// <summary>
        ///取出一个队列，超过指定时间的尝试继续取病等待执行 
        /// </summary>
        /// <returns></returns>
        public WorkItem Deque()
        {
            //NOTE:不可再次CheckWork及Deque，否则在线程切换下会出现再次锁死 
            lock (lockObj)
            {
                // FIFO; returns null when nothing is pending, which is what ends a worker's drain
                // loop.
                if (actionQueue.Count > 0)
                {
                    return actionQueue.Dequeue();
                    
                }
                return null;
            }
        }
 
        /// <summary>
        /// 启动队列
        /// </summary>
        public void Start()
        {
            Loger.i("***qu**开始动作执行队列");
            // The null check keeps repeated calls from starting a second supervisor or promoter.
            if(queueThread==null)
            {
                queueThread = new Thread(queueThreadProcess);
                queueThread.IsBackground = true;
                queueThread.Start(); 
                ST<MyThreadPool>.Obj.QueueUserWorkItem2Thead(new Action(CheckWaitWorkList));
            }
        }
        /// <summary>
        /// Exceptions are logged and the loop continues, so the supervisor thread does not end.
        /// </summary>
        private void queueThreadProcess() 
        {
            while (true)
            {
                Java.Lang.Thread.Sleep(3000); 
                try
                {
                    CheckWork();
                }
                catch (Exception ex)
                {
                    Loger.e("***qu**queueThread CheckWork出错", ex);
                  
                }
               


            }
        }
        private void CheckWork()
        {
             
            // With no workers yet, the check is entered even when the queue is empty, but a worker
            // is added only if jobs remain after the one-second pause.
            if (actionQueue.Count > 0 || threadList.Count == 0)
            {
                Java.Lang.Thread.Sleep(1000);
                if (actionQueue.Count > 0)
                {
                    // The configured cap defaults to 20 and is clamped, so 2 becomes 5 and 1000
                    // becomes 500; if queueThreadCount is 8, the cap is 8.
                    int maxCount = ExtFunction.FileKeyValueEx("queueThreadCountMax","20").ToIntTry();

                    if (queueThreadCount <= 0)
                    {
                        if (maxCount < 5)
                        {
                            maxCount = 5;
                        }
                        if (maxCount > 500)
                        {
                            maxCount = 500;
                        }
                    }
                    else
                    {
                        maxCount = queueThreadCount;
                    }
                    

                    // One worker per pass, roughly every 4 seconds (3 s plus 1 s of sleep), so a
                    // continuous backlog reaches a cap of 20 after about 80 seconds.
                    if (threadList.Count < maxCount)
                    {
                        ThreadItem th = new ThreadItem(this);

                        threadList.Add(th);
                        Loger.i("***qu**" + actionQueue.Count + workName + actionList.Count + "增加动作线程" + threadList.Count);
                        th.Start();
                    }

                }
               
            }
            // Logs the queue status once a minute.
            if (ticksToLogQueue < DateTime.Now.Ticks)
            {
                ticksToLogQueue = DateTime.Now.Ticks + TimeSpan.TicksPerMinute;
                Loger.i("|||***qu**" + actionQueue.Count + workName + actionList.Count + "线程数"+ threadList.Count);

            }
           
        }
        
        void CheckWaitWorkList()
        {
            while (true)
            {
                Java.Lang.Thread.Sleep(50);
                try
                {


                    // The count is read without the lock as a cheap pre-check; the actual scan
                    // runs under lockObj.
                    if (actionList.Count > 0)
                    {
                        lock (lockObj)
                        {
                            List<WorkItem> removeList = new List<WorkItem>();
                            long timeNow = DateTime.Now.Ticks;
                            // Due items are collected first and removed afterward, because
                            // removing from a List while enumerating it throws.
                            foreach (WorkItem item in actionList)
                            {
                                if (timeNow > item.waitTicks)
                                {
                                    removeList.Add(item);

                                }
                            }

                            foreach (WorkItem rItem in removeList)
                            {

                                // Enque takes lockObj again on the same thread, which Monitor
                                // allows because the lock is reentrant; CheckStart does nothing
                                // here because the queue has already started.
                                Enque(rItem);
                                actionList.Remove(rItem);
                            }
                           
                        }
                    }



                }
                catch (Exception ex)
                {
                    Loger.e("CheckWaitWorkList出错", ex);
                }


            }
        }
    }
}
