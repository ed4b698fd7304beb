/*
 * Runs registered actions on a schedule. AddTask adds a Work entry under a lock on workList and,
 * on its first call, starts a background thread. That thread wakes every second and compares each
 * entry's doTime with the current time, both formatted with the entry's own repeat format string.
 * On a match it runs the action at most once per calendar minute. The action is handed to
 * MyBackgroundWorker, which runs it on a new BackgroundWorker and logs any exception through
 * Loger, so the polling thread never waits for a task or sees its failure.
 */
using System.Threading;
using System.Collections.Generic;
using UitilityFrameX;
using System.ComponentModel;


namespace System
{
    
   public class Work
    {
        public string taskName;

        public DateTime doTime;
        public Action doWork;
        /// <summary>
        /// A DateTime format string; only the fields it contains must match. With the default
        /// "HHmm" a task fires every day at doTime's hour and minute, while "mm" would fire once an
        /// hour at doTime's minute.
        /// </summary>
        public string repeat;

        /// <summary>
        /// Starts at creation time, so a task added during the very minute it is due is skipped for
        /// that minute: with doTime 08:30, repeat "HHmm" and AddTask at 08:30, the yyyyMMddHHmm
        /// strings are equal and nothing runs until the next day.
        /// </summary>
        public DateTime lastDoWorkDateTime = DateTime.Now;
    }

    public class AutoDoWork
    {
        public static AutoDoWork Instance = ST<AutoDoWork>.Obj;


        Thread thread;

        /// <summary>
        /// Every call adds an entry; only the first one creates the thread, which then sees later
        /// additions through workList.
        /// </summary>
        public void AddTask(string taskName, DateTime doTime, Action doWork, string repeat = "HHmm")
        {
            lock (workList) workList.Add(new Work() { doTime = doTime, taskName = taskName, doWork = doWork, repeat = repeat });
            Loger.i("添加定时任务" + taskName);

            //启动线程
            if (thread == null)
            {
                thread = new Thread(DoWork);

                // A background thread does not keep the process alive when the foreground threads
                // end.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void DoWork()
        {
            Loger.i("启动定时执行线程!");
            while (true)
            {
                // Polling once a second gives about sixty matches within a due minute; the minute
                // check below reduces them to one run.
                Thread.Sleep(1000);
                string format = "yyyyMMddHHmm";
                DateTime now = DateTime.Now;

                Work[] works;
                // Iterating over a snapshot lets AddTask add entries meanwhile without changing
                // the list during enumeration.
                lock (workList) works = workList.ToArray();
                foreach (var w in works)
                {
                    if (w.doTime.ToString(w.repeat) == now.ToString(w.repeat))
                    {


                        // Compares to the minute, including the date, so a task that matches the
                        // repeat pattern for a whole minute runs once in it.
                        if (w.lastDoWorkDateTime.ToString(format) != now.ToString(format))
                        {
                            Loger.i("定时执行任务" + w.taskName);
                            if (w.doWork != null)
                            {
                                // Run only starts the worker and returns; the action runs on
                                // another thread after this call.
                                MyBackgroundWorker.Run(null, w.doWork, null);
                                Loger.i("完成定时执行任务" + w.taskName);
                            }
                            else
                            {
                                Loger.i("定时任务为null" + w.taskName);
                            }
                            // Set even when doWork is null, so the null message is also logged at
                            // most once per minute.
                            w.lastDoWorkDateTime = now;
                        }
                    }
                }



            }
        }

        public List<Work> workList = new List<Work>();
    }

    public  class MyBackgroundWorker
    {
        private static BackgroundWorker fix = new BackgroundWorker();

        public static void Run(Action onStart, Action doWork, Action complete)
        {
            // Each call puts a new worker in the static field; workers started earlier keep
            // running on their own.
            fix = new BackgroundWorker();

            fix
               .Do(me => me.WorkerReportsProgress = true)
              .Do(me => me.WorkerReportsProgress = true)
              .Do(me => me.DoWork += (dsd, we) =>
              {
                  try
                  {
                      doWork();
                  }
                  catch (Exception ex)
                  {
                      Loger.e("", ex);
                  }
              })
            .Do(me => me.RunWorkerCompleted += (dsd, we) =>
              {
                  try
                  {
                      if (complete != null)
                      {
                          complete();
                      }
                  }
                  catch (Exception ex)
                  {
                      Loger.e("", ex);
                  }
              });

            if (onStart != null)
            {
                // onStart runs synchronously on the caller's thread before the worker starts.
                onStart();
            }
            fix.RunWorkerAsync();
        }
    }
}
