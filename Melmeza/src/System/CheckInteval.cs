/*
 * Keeps a process-wide cache of objects, keyed by the string form of a caller-supplied object, in
 * three dictionaries that share keys: the stored value, the time it was stored, and an optional
 * absolute removal time. The static constructor starts a loop on a thread-pool thread that deletes
 * due entries from all three dictionaries every 60 seconds. GetCacheDataByInteval refreshes a
 * value once it is older than the interval, either inline or in the background while returning the
 * old value. GetCacheDataByIntevalEx never refreshes but schedules its entries for removal. Every
 * dictionary access takes lockobj, while the data factories run outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace System
{

    public static class CheckInteval
    {
        static CheckInteval()
        {
            // Runs once, on first use of the class; Check never returns, so it keeps one pool
            // thread for the life of the process.
            ThreadPool.QueueUserWorkItem(a => Check());
        }
        /// <summary>
        /// 缓存移除时间
        /// </summary>
        static Dictionary<string, DateTime> dicKey2RemoveTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// 缓存时间
        /// </summary>
        static Dictionary<string, DateTime> dicTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// 缓存数据
        /// </summary>
        static Dictionary<string, object> dicData = new Dictionary<string, object>();
        /// <summary>
        /// 检查cache定时，后台服务检查移除cache
        /// </summary>
        static void Check()
        {
            while (true)
            {
                // The sleep comes before each sweep, so an entry can outlive its removal time by
                // up to a minute: an entry due at 10:00:05 stays until the first sweep after that.
                Thread.Sleep(60000);
                try
                {
                    DateTime dt = DateTime.Now;
                    lock (lockobj)
                    {
                        // Due keys are gathered first because removing from a Dictionary while
                        // enumerating it throws InvalidOperationException.
                        List<string> removeKeys = new List<string>();
                        foreach (KeyValuePair<string, DateTime> d in dicKey2RemoveTime)
                        {
                            if (dt > d.Value)
                            {
                                removeKeys.Add(d.Key);
                            }
                        }

                        Loger.i($"缓存dicData数{dicData.Count},缓存dicTime数{dicTime.Count},缓存dicKey2RemoveTime数{dicKey2RemoveTime.Count},将移除缓存数{removeKeys.Count}");

                        foreach (string k in removeKeys)
                        {
                            if (dicKey2RemoveTime.ContainsKey(k))
                            {
                                dicKey2RemoveTime.Remove(k);
                            }

                            if (dicTime.ContainsKey(k))
                            {
                                dicTime.Remove(k);
                            }

                            if (dicData.ContainsKey(k))
                            {
                                dicData.Remove(k);
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    // The exception is caught inside the loop so one failed sweep does not end the
                    // background thread; the next sweep runs a minute later.
                    Loger.e("", e);
                }
            }
        }

        /// <summary>
        /// 要是没有参数的话调用这个
        /// </summary>
        /// <param name="getdata"></param>
        /// <param name="inteval"></param>
        /// <param name="isAutoRemove"></param>
        /// <returns></returns>
        public static object GetCacheDataByIntevalEx(this object o, Func<object> getdata, int inteval = 1, bool isAutoRemove = false)
        {
            // Objects whose string forms are equal share one cache entry.
            string name = o.ToStringTry();
            object data;
            DateTime time;
            if (!TryGetCache(name, out data, out time))
            {
                // The factory runs outside the lock, so concurrent misses on one key can each call
                // it; only the first to take the lock stores its result.
                object n = getdata();
                lock (lockobj)
                {
                    if (!dicTime.ContainsKey(name))
                    {
                        dicData.Add(name, n);
                        dicTime.Add(name, DateTime.Now);
                        // The removal time is fixed at insertion and hits do not extend it: with
                        // inteval 5 and an insert at 10:00, the entry goes at the first sweep
                        // after 10:05.
                        dicKey2RemoveTime.Add(name, DateTime.Now.AddMinutes(inteval));
                        Loger.Instance.WriteDebugLog("添加GetCacheDataByIntevalEx名称" + name + inteval);
                    }
                    // Returns the stored value rather than n, so callers that lost the race all
                    // get the same object.
                    return dicData[name];
                }
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// 在锁内读取缓存数据和缓存时间，不存在返回false
        /// </summary>
        static bool TryGetCache(string name, out object data, out DateTime time)
        {
            lock (lockobj)
            {
                // Assigned first because the && short-circuits: when dicData lacks the key,
                // dicTime is never read, and the out parameter would otherwise be unassigned. True
                // only when both dictionaries hold the key.
                time = DateTime.MinValue;
                return dicData.TryGetValue(name, out data) && dicTime.TryGetValue(name, out time);
            }
        }

        
        /// <summary>
        /// Guards all three dictionaries; because it is public, outside code can also lock on it.
        /// </summary>
        public static object lockobj = new object();

        /// <param name="getdata"></param>
        /// <param name="inteval">分钟</param>
        /// <param name="isReturnFirst">是否返回缓存数据，默认false</param>
        /// <returns></returns>
        public static object GetCacheDataByInteval(this object o, Func<object> getdata, int inteval = 1, bool isReturnFirst = false)
        {
            string name = o.ToStringTry();
            object data;
            DateTime time;
            if (!TryGetCache(name, out data, out time))
            {
                object n = getdata();

                lock (lockobj)
                {
                    // Entries added here get no removal time, so Check never deletes them; only
                    // RemoveCacheKey and RemoveCacheKeyByHeader do.
                    if (!dicTime.ContainsKey(name))
                    {
                        dicData.Add(name, n);
                        dicTime.Add(name, DateTime.Now);
                        Loger.Instance.WriteDebugLog("添加CheckInteval名称" + name + inteval);
                    }

                    return dicData[name];
                }
            }
            else
            {
                if (isReturnFirst)
                {
                    //后台执行
                    Action a = () =>
                    {
                        try
                        {
                            // The stored time is read again inside the task, so a refresh that has
                            // already run makes this one skip, and a key removed in the meantime
                            // is not added back.
                            if (TryGetCache(name, out _, out var lastTime) && (DateTime.Now - lastTime).TotalMinutes > inteval)
                            {
                                object v = getdata();
                                lock (lockobj)
                                {
                                    dicTime[name] = DateTime.Now;
                                    dicData[name] = v;
                                    Loger.Instance.WriteDebugLog("更新CheckInteval名称" + name + inteval);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Loger.e($"在后台更新CheckInteval出错名称{name}", e);
                        }
                    };

                    // A work item is queued on every hit, fresh or stale; the age test happens
                    // inside it.
                    ThreadPool.QueueUserWorkItem(obj =>
                    {
                        a();
                    });

                    return data;
                }
                else
                {
                    // The test is strict: with inteval 1 and a value stored at 10:00:00, a call at
                    // exactly 10:01:00 still gets the cached value, and one at 10:01:01 refreshes
                    // it.
                    if (((DateTime.Now - time).TotalMinutes) > inteval)
                    {
                        // If getdata throws, the exception reaches the caller and the old value
                        // and time stay in place.
                        object n = getdata();
                        lock (lockobj)
                        {
                            dicTime[name] = DateTime.Now;
                            dicData[name] = n;
                            Loger.Instance.WriteDebugLog("更新CheckInteval名称" + name + inteval);
                        }
                        return n;
                    }
                    else
                    {
                        return data;
                    }
                }
            }
        }

        /// <summary>
        /// 从缓存移除
        /// </summary>
        /// <param name="keyName"></param>
        public static void RemoveCacheKey(string keyName)
        {
            Loger.d($"CheckInteval删除键{keyName}");
            // All three dictionaries are cleared under one lock, so a reader never sees a partial
            // entry; the next Get call for the key rebuilds it.
            lock (lockobj)
            {
                if (dicTime.ContainsKey(keyName))
                {
                    dicTime.Remove(keyName);
                }

                if (dicData.ContainsKey(keyName))
                {
                    dicData.Remove(keyName);
                }

                if (dicKey2RemoveTime.ContainsKey(keyName))
                {
                    dicKey2RemoveTime.Remove(keyName);
                }
            }
        }

        /// <summary>
        /// 删除缓存中key以header开头的key
        /// </summary>
        /// <param name="header"></param>
        public static void RemoveCacheKeyByHeader(string header)
        {
            // Matching keys are collected under the lock, then each is removed with its own lock
            // acquisition, so a matching key added between the two steps stays.
            List<string> l = new List<string>();
            lock (lockobj)
            {
                foreach (KeyValuePair<string, DateTime> k in dicTime)
                {
                    if (k.Key.StartsWith(header))
                    {
                        l.Add(k.Key);
                    }
                }
            }

            foreach (string kn in l)
            {
                RemoveCacheKey(kn);
            }
        }
    }
}
