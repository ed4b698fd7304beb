/*
 * Counts how often each key string is recorded within a sliding time window, and runs registered
 * actions on a period in minutes. CacheCalCountHelper stores, for each key, a list of expiry
 * ticks: AddKey appends one and GetCount reports how many remain. A single static background
 * thread, started by the first instance, prunes expired ticks and empty keys in every registered
 * instance every 5 seconds, then re-reads each instance's timeout. CacheDoAction keeps a static
 * list of actions; each runs when it is added, then again from its own static background thread
 * whenever more than its period has passed since its last start.
 */
using Java.Lang;
using System;
using System.Collections.Generic;

namespace Melmeza.UitilityFrame.Cache
{
    /// <summary>
    /// 缓存时间周期统计次数
    /// </summary>
    public class CacheCalCountHelper
    {
        /// <summary>
        /// 统计
        /// </summary>
        private static System.Threading.Thread threadCalCount = null;
        /// <summary>
        /// 全部统计对象
        /// </summary>
        private static List<CacheCalCountHelper> _listCacheCal = new List<CacheCalCountHelper>();

        /// <summary>
        /// Maps each key to the expiry ticks of its recorded hits, in the order AddKey appended
        /// them; AutoRemoveKey drops a key once its list becomes empty.
        /// </summary>
        Dictionary<string, List<long>> Dictionary = new Dictionary<string, List<long>>();
        /// <summary>
        /// Guards Dictionary and its lists for this instance; AddKey, GetCount, RemoveKey and
        /// AutoRemoveKey take it.
        /// </summary>
        object lockObj = new object();
        /// <summary>
        /// Shared by all instances; guards adding to _listCacheCal and the one-time creation of the
        /// sweep thread.
        /// </summary>
        public static object lockObjThread = new object();
        /// <summary>
        /// 超时的秒数
        /// </summary>
        int TimeOutSecond = 60;
        string AName = "自动频繁次数统计";
        /// <summary>
        /// Timeout in 100-nanosecond DateTime ticks: 1 second is 1000 * 10000 = 10,000,000 ticks,
        /// so 60 seconds gives 600,000,000.
        /// </summary>
        long TimeOutTick = 60 * 1000 * 10000L;


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public CacheCalCountHelper(int timeOutSecond = 60, string name = "自动频繁次数统计")
        {
            this.TimeOutSecond = timeOutSecond;
            this.TimeOutTick = timeOutSecond * 1000L * 10000L;
            this.AName = name;
            // The configured timeout is read before the instance is registered, so entries added
            // right after construction already use it.
            SetXml();
            InitThread(this);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InitThread(CacheCalCountHelper cal)
        {
            lock (lockObjThread)
            {
                _listCacheCal.Add(cal);
                // Only the first registration starts the thread; later instances are reached
                // through the shared list it walks.
                if (threadCalCount==null)
                {
                    threadCalCount = new System.Threading.Thread(work);
                    threadCalCount.IsBackground = true;
                    threadCalCount.Start();
                }
            }
        }

        /// <summary>
        /// Counts sweep rounds so that every 21st round, about every 105 seconds, the sweep also
        /// logs: the counter reaches 21, passes the test and resets to 0.
        /// </summary>
        static int loopCount = 0;
        /// <summary>
        /// 统计次数
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void work()
        {
            while (true)
            {
                try
                {
                    Java.Lang.Thread.Sleep(5000);
                    bool islog = false;
                    loopCount++;
                    if (loopCount>20)
                    {
                        loopCount = 0;
                        islog = true;
                    }
                    foreach (var item in _listCacheCal)
                    {
                        item.AutoRemoveKey(islog);
                        // Re-reading the timeout each round lets it change while running; ticks
                        // already stored keep the expiry they were given.
                        item.SetXml();
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception in one round is logged and the loop goes on, so the thread
                    // keeps running.
                    Loger.e("AutoRemoveKey出错", ex);
                }
            }
        }
        /// <summary>
        /// 增加key
        /// </summary>
        /// <param name="keyName"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddKey(string keyName)
        {
            lock (lockObj)
            {
                if (!Dictionary.ContainsKey(keyName))
                {
                    Dictionary.Add(keyName, new List<long>());
                }
                // Stores the moment this hit expires rather than when it happened, so the sweep
                // only has to compare against the current time.
                Dictionary[keyName].Add(DateTime.Now.Ticks + this.TimeOutTick);
            }
        }
        /// <summary>
        /// 根据key获取总次数
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetCount(string keyName)
        {
            lock (lockObj)
            {
                if (Dictionary.ContainsKey(keyName))
                {
                    // Counts entries not yet pruned; because the sweep runs every 5 seconds,
                    // entries up to about 5 seconds past expiry may still be counted.
                    return Dictionary[keyName].Count;
                }
                return 0;
            }
        }
        /// <summary>
        /// 获取总key数
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetSumCount()
        {
            var count = this.Dictionary.Count;
            return count;
        }
       
        /// <summary>
        /// 移除key
        /// </summary>
        /// <param name="keyName"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RemoveKey(string keyName)
        {
            lock (lockObj)
            {
                if (Dictionary.ContainsKey(keyName))
                {
                    Dictionary.Remove(keyName);
                }
            }
        }
       
        /// <summary>
        /// 判断过期，是的话移除
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AutoRemoveKey(bool isLog = false)
        {
            int count=0;
            var ServerDatetime = DateTime.Now.Ticks;
            var keys = new List<string>();
            string maxStr = "";
            int maxInt = 0;
            lock (lockObj)
            {
                foreach (var item in this.Dictionary)
                {
                    var value1 = item.Value;
                    // The largest key is chosen from list sizes before pruning, so its logged
                    // count can include entries expiring in this round.
                    if (value1.Count>maxInt)
                    {
                        maxInt = value1.Count;
                        maxStr = item.Key;
                    }
                    int removeindex = -1;
                    // Scans only the leading run of expired ticks and stops at the first live one,
                    // relying on ascending order. Example: now = 100 with list [90, 99, 105] gives
                    // removeindex 1, and RemoveRange(0, 2) leaves [105].
                    for (int i = 0; i < value1.Count; i++)
                    {
                        if (value1[i]<ServerDatetime)
                        {
                            removeindex = i;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (removeindex>=0)
                    {
                        value1.RemoveRange(0,removeindex+1);
                    }
                    if (value1.Count==0)
                    {
                        // Keys are collected here and removed after the loop, because a Dictionary
                        // can't be changed while it is being enumerated.
                        keys.Add(item.Key);
                    }   
                    if (isLog)
                    {
                        // Sums the entries left after pruning, across all keys.
                        count += value1.Count;
                    }
                }

                foreach (var key in keys)
                {
                    this.Dictionary.Remove(key);
                }
            }
            if (isLog)
            {
                string maxStr2 = "";
                if (!ExtFunction.IsEmpty(maxStr))
                {
                    maxStr2 =string.Format("最大key:{0}个数为{1}", maxStr, maxInt);
                }
                // Dictionary.Count is read after the empty keys were removed, so it reports the
                // keys still held.
                Loger.i(this.TimeOutSecond + this.AName + this.Dictionary.Count + "CacheCalCountHelper周期统计总数" + count + "移除数" + keys.Count + maxStr2);
            }
          
        }

        void SetXml()
        {
            int temptimeout = ExtFunction.FileKeyValueEx<int>("CacheCal" + this.AName, this.TimeOutSecond + "", ".txt", 2);
            // Only a positive value replaces the timeout; zero or a negative value keeps the
            // current one.
            if (temptimeout > 0)
            {
                this.TimeOutSecond = temptimeout;
                this.TimeOutTick = temptimeout * 1000L * 10000L;
            }
        }
    }

    /// <summary>
    /// 缓存做缓存内动作
    /// </summary>
    public class CacheDoAction
    {
        /// <summary>
        /// 统计
        /// </summary>
        private static System.Threading.Thread thread = null;
        public static object lockObjThread = new object();
        
        class CacheDoActionItem
        {
            public string name;
            /// <summary>
            /// 自动缓存执行时间分钟
            /// </summary>
            public int AutoDoMinutes;
            /// <summary>
            /// 自动缓存执行对象
            /// </summary>
            public Action AutoActionDo;
            /// <summary>
            /// Defaults to DateTime.MinValue, so the elapsed-minutes test passes on an item's first
            /// check and the action runs. With AutoDoMinutes 10, a later run happens on the first
            /// check after more than 10 minutes have passed.
            /// </summary>
            public DateTime time;
            public void checkDo()
            {
                try
                {
                    bool isdo = false;
                    if (time== null)
                    {
                        isdo = true;
                    }
                    else if ((DateTime.Now - time).TotalMinutes > this.AutoDoMinutes)
                    {
                        isdo = true;
                    }
                    if (isdo)
                    {
                        // The time is set before the call, so an action that throws still waits a
                        // full period before its next run; the exception is logged with the item's
                        // name.
                        time = DateTime.Now;
                        this.AutoActionDo();
                    }
                }
                catch (System.Exception ex)
                {
                    Loger.e("CacheDoAction"+this.name+"出错", ex);
                }
            }
        }

        /// <summary>
        /// Shared by every CacheDoAction instance; the single worker thread checks all of them.
        /// </summary>
        static List<CacheDoActionItem> listActionItem = new List<CacheDoActionItem>();
        public CacheDoAction()
        {
            InitThread();
        }

        /// <summary>
        /// 增加自动缓存的对象
        /// </summary>
        /// <param name="actionDo">动作</param>
        /// <param name="AutoDoMinutes">自动缓存周期</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddAction(Action actionDo, int AutoDoMinutes,string name)
        {
            var item = new CacheDoActionItem();
            item.AutoActionDo = actionDo;
            item.AutoDoMinutes = AutoDoMinutes;
            item.name = name;
            // The action runs once, synchronously on the caller's thread, before the item joins
            // the list for periodic checks.
            item.checkDo();
            lock (lockObjThread) listActionItem.Add(item);
        }

        #region 功能
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitThread()
        {
            lock (lockObjThread)
            {
                if (thread == null)
                {
                    // One static thread rechecks the actions of every instance, which share the
                    // static list.
                    thread = new System.Threading.Thread(work);
                    thread.IsBackground = true; 
                    thread.Start();
                }
            }
        }
        /// <summary>
        /// The thread is static, but work is an instance method bound to whichever instance first
        /// called InitThread; it reads only static state.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void work()
        {
            while (true)
            {
                try
                {
                    Java.Lang.Thread.Sleep(5000);
                    // AddAction may change listActionItem while this loop walks it; a concurrent change
                    // throws here, is logged, and is retried in 5 s.
                    foreach (var item in listActionItem)
                    {
                        item.checkDo();
                    }
                }
                catch (System.Exception ex)
                {
                    Loger.e("CheckActionDo出错", ex);
                }
            }
        }
        #endregion
    }
}
