/*
 * Provides three in-memory caches with expiry, each keyed by string. Each cache keeps a value
 * dictionary and a matching expiry dictionary under one lock. Its constructor starts an endless
 * pool-thread sweep that removes keys whose expiry time has passed. KeyValueInt and KeyValueStr
 * are filled explicitly with SaveValue, given a lifetime in seconds, and swept every second.
 * KeyValueT is read-through: on a miss it calls a supplied factory and keeps the result for a
 * number of minutes, and it is swept every minute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.SqlClient;
using UitilityFrameX;
namespace Melmeza.UitilityFrame.Config
{
    /// <summary>
    /// 缓存kv
    /// </summary>
    public class KeyValueInt
    {
        /// <summary>
        /// Guards both dictionaries; the sweep and every public member take this lock before
        /// touching them.
        /// </summary>
        object lockThis = new object();//在这里创建一个所对象

        /// <summary>
        /// Holds the cached values; removeKey always removes a key from this dictionary and the
        /// expiry dictionary together.
        /// </summary>
        private Dictionary<string, int> dicTime = new Dictionary<string, int>();

        /// <summary>
        /// 键key对应的过期时间key
        /// </summary>
        private Dictionary<string, DateTime> dicKey2RemoveTime = new Dictionary<string, DateTime>();

        /// <summary>
        /// Every instance starts its own sweep loop, which holds one pool thread forever.
        /// </summary>
        public KeyValueInt()
        {
            ThreadPool.QueueUserWorkItem(check);

        }
        /// <summary>
        /// Used only in the periodic log message.
        /// </summary>
        string cacheTypeName = "Int";

        int logCount = 0;
        /// <summary>
        /// 定时运行 从缓存中移除
        /// </summary>
        void check(object oState)
        {
            while (true)
            {
                Java.Lang.Thread.Sleep(1000);
                try
                {
                    // Taken once per sweep; a key is removed only when this time is strictly later
                    // than its expiry.
                    var nowtime = DateTime.Now;
                    lock (lockThis)
                    {
                        // Expired keys are collected first and removed after the loop, because
                        // removing from a Dictionary while enumerating it throws
                        // InvalidOperationException.
                        List<string> keys = new List<string>();
                        foreach (var kv in dicKey2RemoveTime)
                        {
                            if (nowtime > kv.Value)
                            {
                                keys.Add(kv.Key);//真正应该移除的key
                            }
                        }
                        logCount++;
                        // With a 1-second sweep, this logs on every 61st sweep, about once a
                        // minute.
                        if (logCount > 60)
                        {
                            logCount = 0;
                            System.Loger.i(string.Format("KeyValueInt缓存类型{0},缓存dicTime数{1},缓存dicKey2RemoveTime数{2},将移除缓存数{3}", cacheTypeName, this.dicTime.Count, this.dicKey2RemoveTime.Count, keys.Count));
                        }
                        foreach (var s in keys)
                        {
                            removeKey(s);
                        }

                    }

                }
                catch (Exception ex)
                {
                    System.Loger.e("清除缓存出错", ex);
                }
            }

        }

        /// <summary>
        /// 移除一个key
        /// </summary>
        /// <param name="key"></param>
        public void RemoveKeyInlock(string key)
        {
            lock (lockThis)
            {
                removeKey(key);

            }
        }
        /// <summary>
        /// The caller must already hold lockThis; a missing key is ignored in either dictionary.
        /// </summary>
        void removeKey(string a)
        {
            if (dicKey2RemoveTime.ContainsKey(a)) dicKey2RemoveTime.Remove(a);
            if (dicTime.ContainsKey(a)) dicTime.Remove(a);
        }
        /// <summary>
        /// 保存值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        /// <param name="seconds">缓存秒数</param>
        public void SaveValue(string keyName, int keyValue, int seconds)
        {
            // A new key gets an expiry of now plus seconds; saving an existing key overwrites the
            // value and restarts its lifetime. Example: saving "a" for 30 seconds at 10:00:00 and
            // again for 5 seconds at 10:00:20 makes it expire after 10:00:25. A lifetime of zero
            // or less expires on the next sweep.
            lock (lockThis)
            {
                if (false == dicTime.ContainsKey(keyName))
                {
                    dicTime.Add(keyName, keyValue);
                    if (false == dicKey2RemoveTime.ContainsKey(keyName))
                    {
                        dicKey2RemoveTime.Add(keyName, DateTime.Now.AddSeconds(seconds));
                    }

                }
                else
                {
                    dicTime[keyName] = keyValue;
                    if (dicKey2RemoveTime.ContainsKey(keyName))
                    {
                        dicKey2RemoveTime[keyName] = DateTime.Now.AddSeconds(seconds);
                    }
                }
            }

        }
        /// <summary>
        /// 获取一个值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue">如果不存在返回的默认值</param>
        public int GetValue(string keyName, int defauleValue)
        {
            lock (lockThis)
            {

                // Expiry is not checked here, so an expired key is still returned until the sweep
                // removes it, up to about a second later.
                if (false == dicTime.ContainsKey(keyName)) return defauleValue;
                return dicTime[keyName];

            }

        }


    }
    /// <summary>
    /// 缓存kv
    /// </summary>
    public class KeyValueStr
    {
        /// <summary>
        /// Same layout and locking rules as KeyValueInt, but with string values.
        /// </summary>
        object lockThis = new object();//在这里创建一个所对象

        private Dictionary<string, string> dicTime = new Dictionary<string, string>();

        /// <summary>
        /// 键key对应的过期时间key
        /// </summary>
        private Dictionary<string, DateTime> dicKey2RemoveTime = new Dictionary<string, DateTime>();

        public KeyValueStr()
        {
            // Starts this instance's own endless 1-second sweep on a pool thread.
            ThreadPool.QueueUserWorkItem(check);

        }
        /// <summary>
        /// Appears only in the sweep log text, where it reads "Int" for this string cache too.
        /// </summary>
        string cacheTypeName = "Int";
        int logCount = 0;

        /// <summary>
        /// 定时运行 从缓存中移除
        /// </summary>
        void check(object oState)
        {
            while (true)
            {
                Java.Lang.Thread.Sleep(1000);
                try
                {
                    var nowtime = DateTime.Now;
                    lock (lockThis)
                    {
                        // Collected before removal for the same reason as in KeyValueInt: the
                        // dictionary can't change during foreach.
                        List<string> keys = new List<string>();
                        foreach (var kv in dicKey2RemoveTime)
                        {
                            if (nowtime > kv.Value)
                            {
                                keys.Add(kv.Key);//真正应该移除的key
                            }
                        }

                        logCount++;
                        if (logCount > 60)
                        {
                            logCount = 0;
                            System.Loger.i(string.Format("KeyValueStr缓存类型{0},缓存dicTime数{1},缓存dicKey2RemoveTime数{2},将移除缓存数{3}", cacheTypeName, this.dicTime.Count, this.dicKey2RemoveTime.Count, keys.Count));
                        }
                        foreach (var s in keys)
                        {
                            removeKey(s);
                        }

                    }

                }
                catch (Exception ex)
                {
                    System.Loger.e("清除缓存出错", ex);
                }
            }

        }
        /// <summary>
        /// 移除一个key
        /// </summary>
        /// <param name="key"></param>
        public void RemoveKeyInlock(string key)
        {
            lock (lockThis)
            {
                removeKey(key);

            }
        }
        /// <summary>
        /// Must be called with lockThis held; absent keys are ignored.
        /// </summary>
        void removeKey(string a)
        {
            if (dicKey2RemoveTime.ContainsKey(a)) dicKey2RemoveTime.Remove(a);
            if (dicTime.ContainsKey(a)) dicTime.Remove(a);
        }

        /// <summary>
        /// 保存值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        /// <param name="seconds">缓存秒数</param>
        public void SaveValue(string keyName, string keyValue, int seconds)
        {

            // Inserts with an expiry of now plus seconds, or overwrites the value and restarts the
            // expiry of an existing key.
            lock (lockThis)
            {
                if (false == dicTime.ContainsKey(keyName))
                {
                    dicTime.Add(keyName, keyValue);
                    if (false == dicKey2RemoveTime.ContainsKey(keyName))
                    {
                        dicKey2RemoveTime.Add(keyName, DateTime.Now.AddSeconds(seconds));
                    }

                }
                else
                {
                    dicTime[keyName] = keyValue;
                    if (dicKey2RemoveTime.ContainsKey(keyName))
                    {
                        dicKey2RemoveTime[keyName] = DateTime.Now.AddSeconds(seconds);
                    }
                }
            }

        }
        /// <summary>
        /// 获取一个值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue">如果不存在返回的默认值</param>
        public string GetValue(string keyName, string defauleValue)
        {
            lock (lockThis)
            {
                // The default is returned only when the key is absent; expiry is not checked here,
                // only by the sweep.
                if (false == dicTime.ContainsKey(keyName)) return defauleValue;
                return dicTime[keyName];
            }


        }


    }

    /// <summary>
    /// 缓存kv
    /// </summary>
    public class KeyValueT<T>
    {
        /// <summary>
        /// Guards both dictionaries; GetValueByKey releases it while the factory runs.
        /// </summary>
        object lockThis = new object();//在这里创建一个所对象

        private Dictionary<string, T> dicTime = new Dictionary<string, T>();

        /// <summary>
        /// 键key对应的过期时间key
        /// </summary>
        private Dictionary<string, DateTime> dicKey2RemoveTime = new Dictionary<string, DateTime>();

        public KeyValueT()
        {
            // Each instance runs its own sweep loop on a pool thread.
            ThreadPool.QueueUserWorkItem(check);

        }



        /// <summary>
        /// Stays empty until the first non-null value loaded by a factory sets it to that value's
        /// runtime type name; it is used only in logs.
        /// </summary>
        string cacheTypeName = "";


        /// <summary>
        /// 定时运行 从缓存中移除
        /// </summary>
        /// <param name="oState"></param>
        void check(object oState)
        {
            while (true)
            {
                // The sweep runs once a minute, so an entry can outlive its expiry by up to a
                // minute, and each sweep writes a log line.
                Java.Lang.Thread.Sleep(60000);
                try
                {
                    var nowtime = DateTime.Now;
                    lock (lockThis)
                    {
                        List<string> keys = new List<string>();
                        foreach (var kv in dicKey2RemoveTime)
                        {
                            if (nowtime > kv.Value)
                            {
                                keys.Add(kv.Key);//真正应该移除的key
                            }
                        }

                        System.Loger.i(string.Format("KeyValueT缓存类型{0},缓存dicTime数{1},缓存dicKey2RemoveTime数{2},将移除缓存数{3}", cacheTypeName, this.dicTime.Count, this.dicKey2RemoveTime.Count, keys.Count));
                        foreach (var s in keys)
                        {
                            removeKey(s);
                        }

                    }

                }
                catch (Exception ex)
                {
                    System.Loger.e("清除缓存出错", ex);
                }
            }

        }
        /// <summary>
        /// 移除一个key
        /// </summary>
        /// <param name="key"></param>
        public void RemoveKeyInlock(string key)
        {
            lock (lockThis)
            {
                removeKey(key);
            }
        }
        void removeKey(string a)
        {
            if (dicKey2RemoveTime.ContainsKey(a)) dicKey2RemoveTime.Remove(a);
            if (dicTime.ContainsKey(a)) dicTime.Remove(a);
        }

        /// <summary>
        /// 获取缓存值,带缓存的
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="functionT"></param>
        /// <param name="Min"></param>
        /// <returns></returns>
        public T GetValueByKeyCommon(string keyName, Func<object> functionT, int Min = 2)
        {
            var o = GetValueByKey(keyName, null, functionT, Min);
            return o;
        }
        /// <summary>
        /// 获取缓存值,带缓存的
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="functionT"></param>
        /// <param name="Min"></param>
        /// <returns></returns>
        public T GetValueByKeyCommon(string keyName, Func<T> functionT, int Min = 2)
        {
            var o = GetValueByKey(keyName, functionT, null, Min);
            return o;
        }
        /// <summary>
        /// Looks up the key under the lock; on a miss it runs the factory outside the lock, then
        /// stores the value with an expiry of now plus Min minutes. Example: a miss at 10:00 with
        /// the default Min of 2 expires at 10:02 and is swept by 10:03 at the latest. A hit doesn't
        /// extend the expiry, and a cached null or default still counts as a hit. Either functionT
        /// or functionObj must be supplied.
        /// </summary>
        public T GetValueByKey(string keyName, Func<T> functionT = null, Func<object> functionObj = null, int Min = 2)
        {
            T o;
            bool isCached;
            lock (lockThis)
            {
                isCached = dicTime.TryGetValue(keyName, out o);
            }
            // Two threads that miss at the same time both run their factory; the lock is not held
            // during the call.
            if (false == isCached)
            {
                if (functionT != null) o = functionT();
                else
                {
                    var oo = functionObj();
                    if (oo != null)
                    {
                        // A value already of type T is passed through unchanged; any other value
                        // must be convertible through IConvertible, or ChangeType throws.
                        o = (T)Convert.ChangeType(oo, typeof(T));
                    }
                    else
                    {
                        o = default(T);
                    }

                }
                lock (lockThis)
                {
                    // If another thread stored this key while the factory ran, its entry is kept,
                    // but this caller still returns the value it computed itself.
                    if (false == dicTime.ContainsKey(keyName))
                    {
                        dicTime.Add(keyName, o);
                    }
                    if (false == dicKey2RemoveTime.ContainsKey(keyName))
                    {
                        dicKey2RemoveTime.Add(keyName, DateTime.Now.AddMinutes(Min));
                    }

                }
                // Runs outside the lock and only affects the log label.
                if (cacheTypeName.IsEmpty())
                {
                    if (o != null) cacheTypeName = o.GetType().Name;
                }

            }

            return o;
        }

    }



}
