/*
 * Counts tasks per named counter and rolls the hourly, per-minute and daily totals over as the
 * clock moves. Each instance made with a name joins a static list, and the first such instance
 * starts one background thread that calls WriteCount every 30 seconds. For each of hour, minute
 * and day that differs from the last value seen, WriteCount logs every counter's total, stores it
 * as the last value and zeroes it. CalCount and WriteCount share the static lockObj, and instances
 * made without a name are never rolled over.
 */
using NetComm.MyTheadPools;
using System;
using System.Collections.Generic;
using System.Threading;
using UitilityFrameX;
namespace NetComm.PureTcp
{
    public class WorkStatistic
    {
        public static object lockObj = new object();
        static List<WorkStatistic> allObjs = new List<WorkStatistic>();

        public string workName = "";


        public int taskCountHour = 0;//一小时内求次
        public int taskCountMin = 0;//一分钟内请求次数
        public int taskCountDay = 0;//一天内请求次数


        /// <summary>
        /// 上一小时的请求次数
        /// </summary>
        public int taskCountLastHour = 0;

        /// <summary>
        /// 上一分钟的请求次数
        /// </summary>
        public int taskCountLastMin = 0;
        /// <summary>
        /// 上一天的请求次数
        /// </summary>
        public int taskCountLastDay = 0;
        static Thread mainThread = null;
        /// <summary>
        /// The stored values start one unit in the past, so the first WriteCount call rolls over
        /// hour, minute and day alike: at 10:15 lastHour is 9, and the check at 10:15:30 resets the
        /// hourly totals.
        /// </summary>
        static int lastHour = (DateTime.Now.AddHours(-1)).Hour;
        static int currentHour = DateTime.Now.Hour;

        static int lastMin = (DateTime.Now.AddMinutes(-1)).Minute;
        static int currentMin = DateTime.Now.Minute;

        static int lastDay = (DateTime.Now.AddDays(-1)).Day;
        static int currentDay = DateTime.Now.Day;




        /// <summary>
        /// 统计dns请求次数
        /// </summary>
        /// <param name="workName"></param>
        public WorkStatistic(string workName)
        {
            this.workName = workName;
            lock (lockObj)
            {
                allObjs.Add(this);

                // Checked inside the lock, so concurrent constructors start only one thread;
                // IsBackground lets the process exit while it sleeps.
                if (mainThread == null)
                {
                    mainThread = new Thread(ThreadFun);
                    mainThread.IsBackground = true;
                    mainThread.Start();
                }
            }
        }


        /// <summary>
        /// 统计dns请求次数
        /// </summary>
        public WorkStatistic()
        {
        }

        void ThreadFun()
        {


            try
            {
                while (true)
                {
                    // Polling every 30 seconds, a new minute is noticed up to 30 seconds late, and
                    // tasks counted in that gap go into the total being rolled over.
                    Java.Lang.Thread.Sleep(30000);
                    WriteCount();
                }

            }
            catch (System.Exception e)
            {
                Loger.e("WorkStatistic线程中止", e);
            }
        }



        /// <summary>
        /// Compares with "not equal" rather than "later", so any change counts. Example: a poll at
        /// 23:59:50 followed by one at 00:00:20 finds hour, minute and day all changed and rolls
        /// all three over in the same call.
        /// </summary>
        public static void WriteCount()
        {
            lock (lockObj)
            {

                try
                {
                    var now = DateTime.Now;
                    {
                        int currenthour = now.Hour;

                        if (currenthour == lastHour)
                        {

                        }
                        else
                        {
                            lastHour = currenthour;
                            foreach (WorkStatistic obj in allObjs)
                            {
                                Loger.i("---" + obj.workName + "-Hour上一小时线程处理任务数" + obj.taskCountHour);
                                obj.taskCountLastHour = obj.taskCountHour;
                                obj.taskCountHour = 0;
                            }
                        }
                    }
                    {
                        int currentmin = now.Minute;

                        if (currentmin == lastMin)
                        {

                        }
                        else
                        {
                            lastMin = currentmin;
                            foreach (WorkStatistic obj in allObjs)
                            {

                                Loger.i("---" + obj.workName + "-Min上一分钟线程处理任务数" + obj.taskCountMin);
                                obj.taskCountLastMin = obj.taskCountMin;
                                obj.taskCountMin = 0;
                            }
                        }
                        {
                            int currentday = now.Day;

                            if (currentday == lastDay)
                            {

                            }
                            else
                            {
                                lastDay = currentday;
                                foreach (WorkStatistic obj in allObjs)
                                {
                                    Loger.i("---" + obj.workName + "-Day上一天线程处理任务数数" + obj.taskCountDay);
                                    obj.taskCountLastDay = obj.taskCountDay;
                                    obj.taskCountDay = 0;
                                }
                            }
                        }
                    }

                }
                catch (System.Exception e)
                {
                    Loger.e("计算请求数出错", e);
                }
            }



        }

        /// <summary>
        /// 计数
        /// </summary>
        public void CalCount()
        {
            // Taking lockObj keeps the three increments from interleaving with WriteCount, so a
            // rollover never sees one total bumped and the others not.
            try
            {
                //计算计数器增量
                lock (lockObj)
                {
                    taskCountHour++;
                    taskCountMin++;
                    taskCountDay++;
                }

            }
            catch (System.Exception e)
            {
                Loger.e(workName + "计算请求数出错", e);
            }

        }

    }
}
