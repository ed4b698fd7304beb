/*
 * Keeps configuration values as plain-text files, one file per key, in a directory under the
 * start-up path, and caches their contents in memory. Reads go through GetFileValueByKeyAndType,
 * which first lets updateFileValue reload every file in the directory at most once a minute and
 * then answers from the cache. Writes go through UpdateFileValueByKeyAndType, which updates the
 * file and the cache together. The directory path is static and resolved by CheckDir, so all
 * instances share one directory, while the cache and its lock belong to each instance. Most
 * methods catch their own exceptions, log them and return an empty or default value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace UitilityFrameX.Config
{
    /// <summary>
    /// 系统配置信息，从配置文件目录获取字段对应的值
    /// </summary>
    public class KeyValueDal
    {
        private IDb db;
        /// <summary>
        /// 实例化本对象
        /// </summary>
        public static KeyValueDal Instance = ST<KeyValueDal>.Obj;
      
        /// <summary>
        /// 可强制从数据库读取数据
        /// </summary>
        public List<string> mustFromDbList = new List<string>();
        
        private DateTime dtLastRuntime = DateTime.MinValue;

        /// <summary>
        /// 数据所存放的目的路径
        /// </summary>
        public static string fileDir = "";

        /// <summary>
        /// Guards keyFileValues and dtLoadFileTime; reload, lookup and write all take it, and being
        /// public it can also be locked by code outside the class.
        /// </summary>
        public object lockUpdateFileValue = new object();

        private static string _strLog = "";

        private string _strInfo = "";

        /// <summary>
        /// Filled only through updateKeyValue, under lockValue.
        /// </summary>
        private Dictionary<string, string> keyValues = new Dictionary<string, string>();//缓存，解决与数据库交互的问题
        private object lockValue = new object();
        /// <summary>
        /// 更新缓存中字段keyName的值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        private void updateKeyValue(string keyName, string keyValue)
        {
         
            // Adds the key or replaces its value, so a repeated key keeps only the latest value.
            lock (lockValue)
            {
                if (!keyValues.ContainsKey(keyName))
                {
                    keyValues.Add(keyName, keyValue);
                    
                }
                else
                {
                    keyValues[keyName] = keyValue;
                    
                }
            }
           
        }
        /// <summary>
        /// 从配置文件获取字段keyName的值
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public bool GetBoolValueByKeyAndType(string keyName, string keyType = "default")
        {
            var v = "";
            if (v == null) v = "";
            return (!string.IsNullOrEmpty(v) ? bool.Parse(v) : false);
           
        }
        /// <summary>
        /// Maps a file name with its extension, such as Port.txt, to that file's whole text;
        /// entries are added or replaced but never removed, so a file deleted from disk keeps
        /// returning its last loaded text.
        /// </summary>
        private Dictionary<string, string> keyFileValues = new Dictionary<string, string>();

        /// <summary>
        /// Earliest time the next directory reload may run; starting at MinValue makes the first
        /// read load the directory.
        /// </summary>
        private DateTime dtLoadFileTime = DateTime.MinValue;

        private bool isFisrtLoadDir = false;
       
        /// <summary>
        /// 每一分更新一次
        /// </summary>
        private void updateFileValue()
        {
          try{

              lock (lockUpdateFileValue)
              {
                  if (DateTime.Now > dtLoadFileTime)
                  {
                      // Resolves and creates the directory first, so GetFiles does not fail on a
                      // missing directory on first use.
                      CheckDir();
                      {
                          var fs = Directory.GetFiles(fileDir);

                          DirectoryInfo di = new DirectoryInfo(fileDir);
                          FileInfo[] files = di.GetFiles();
                          foreach (var item in files)
                          {
                              // Encoding.Default is used here and when writing in
                              // UpdateFileValueByKeyAndType, so files saved by this class read
                              // back with the same encoding.
                              var value=File.ReadAllText(item.FullName,Encoding.Default);
                              if (!keyFileValues.ContainsKey(item.Name))
                              {
                                  keyFileValues.Add(item.Name, value);

                              }
                              else
                              {
                                  keyFileValues[item.Name] = value;

                              }
                          }
                          // Another reload is allowed only one minute later, so a file edited or
                          // added on disk in between is not seen until then; an exception skips
                          // this line, so a failed load is retried on the next call.
                          dtLoadFileTime = DateTime.Now.AddMinutes(1);


                      }
                  }
              }
               
            if (isFisrtLoadDir)
            {
                isFisrtLoadDir = false;
                Loger.i("配置目录" + fileDir);
            }
            }
            catch (Exception ee)
            {
                try
                {
                    // The failure is reported and swallowed, leaving the cache as it was; the
                    // inner try keeps a logging failure from escaping the method.
                    Debug.Write("updateFileValue.1"+ee.Message + ee.StackTrace);
                    string txt = "GetFileValueByKeyAndType" + ee.Message + ee.StackTrace;
                    KeyValueDal.WriteLog(txt);
                }
                catch
                { }
            }  
            
        }
        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="error"></param>
        public static void WriteLog(string error)
        {

            
            try
            {
                // Each entry starts on a new line with the local time directly followed by the
                // text.
                error = "\r\n" + DateTime.Now.ToString() + error;
                // The output directory is resolved once as LogPath/OutPut and created if missing;
                // later calls reuse _strLog.
                if (_strLog.IsEmpty())
                {
                    _strLog = Path.Combine(Loger.LogPath, "OutPut");
                    if (!Directory.Exists(_strLog))
                    {
                        Directory.CreateDirectory(_strLog);

                    }
                }
                // All callers share the static lockWriteLog, so appends to log.log from several
                // threads are serialized within the process.
                lock (lockWriteLog)
                {
                    File.AppendAllText(Path.Combine(_strLog, "log.log"), error);
                }
                Debug.Write(error);
            }
            catch (Exception ee)
            {
                Debug.Write("出错" + ee.Message);
            }
              
        }
        public static object lockWriteLog = new object(); 
        public static void WriteLog(string error, Exception exx)
        {
            try
            {
                // Appends the exception's message and stack trace to the text and logs it through
                // the single-argument overload.
                WriteLog(error + exx.Message.ToStringTry()+exx.StackTrace.ToStringTry());
            }
            catch (Exception ee)
            {
                Debug.Write("出错" + ee.Message);
            }
        }

        /// <summary>
        /// 检测是否需要更新目录
        /// </summary>
       public static void CheckDir(bool bForceUpdate=false)
        {
            try
            {
                // fileDir is assigned only while empty or when bForceUpdate is true; otherwise the
                // earlier path stays in use.
                if (string.IsNullOrEmpty(fileDir)|| bForceUpdate)
                {
                    fileDir = Path.Combine(Common.StartUpPath, "ConfigFileValue");

                    Loger.i("配置目录" + fileDir+bForceUpdate);
                }
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }
            }
            catch (Exception ee)
            {
                // Errors are logged, not thrown, so callers go on with whatever fileDir already
                // holds.
                Loger.e("CheckDir出错",ee);
            
            } 
          
           
        }

        /// <summary>
        /// 获取配置目录
        /// </summary>
        public string GetDir()
        {
            // Returns the same path CheckDir would choose, but neither stores it nor creates the
            // directory.
            if (string.IsNullOrEmpty(fileDir))
            {
               return Path.Combine(Common.StartUpPath, "ConfigFileValue");
                 
            }
            else
            {
                return fileDir;
            }

            

        }
        /// <summary>
        /// 从文件获取配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        public bool GetFileBoolValueByKeyAndType(string keyName, string keyType = ".txt")
        {
            var v = GetFileValueByKeyAndType(keyName, keyType);
            if (v == null) v = "";
            // Only text equal to true ignoring case counts: TRUE gives true, but true followed by
            // a newline or space gives false, and a missing key gives false.
            return (v.ToLower() == "true" ? true : false);
        }
    
        /// <summary>
        /// 获取项目的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public string GetFileValueByKeyAndType(string keyName, string keyType = ".txt")
        {
            // The key and type form the file name, e.g. Port with the default .txt looks up
            // Port.txt.
            keyName = keyName + keyType;
            string value = "";
            
            try
            {
                // Reloads the directory first, at most once a minute, so the lookup below sees
                // files no older than that.
                updateFileValue();
                lock (lockUpdateFileValue)
                {
                    if (keyFileValues.ContainsKey(keyName))
                    {
                        value = keyFileValues[keyName];
                    }
                    else
                    {
                        // An unknown key gets an empty file at this path; it is not put in the
                        // cache here, so the key reads as empty now and, after the next reload, as
                        // whatever the file then holds.
                        var fileFullPath= Path.Combine(fileDir, keyName);
                        if (!File.Exists(fileFullPath))
                        {
                            File.WriteAllText(fileFullPath, "");
                        }
                        
                    }
                }
                if (value == null) value = "";
            }
            catch (Exception ee)
            {
                try
                {
                    Debug.Write("GetFileValueByKeyAndType" + ee.Message + ee.StackTrace);
                    string txt = "GetFileValueByKeyAndType" + ee.Message + ee.StackTrace;
                    // Errors here go to log.log directly under the start-up path rather than
                    // through WriteLog, and the method still returns an empty or already found
                    // value.
                    File.AppendAllText(Path.Combine(Common.StartUpPath, "log.log"), txt);
                }
                catch
                { }
            }
              
            return value;
        }
        /// <summary>
        /// 当为空时，返回默认值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <returns></returns>
        public string GetFileValueByKeyAndTypeEx(string keyName,string defauleValue, string keyType = ".txt")
        {
            var sret = GetFileValueByKeyAndType(keyName,keyType);
            // A missing key, an empty file and a read error all yield the default, since each
            // makes the lookup return an empty string.
            if (string.IsNullOrEmpty(sret))
            {
                sret = defauleValue;
            }
            return sret;

        }
        /// <summary>
        /// 更新项目的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public string UpdateFileValueByKeyAndType(string keyName,string keyValue, string keyType = ".txt")
        {
            try
            {
                CheckDir();
                keyName = keyName + keyType;
                var path = Path.Combine(fileDir, keyName); 
                {   
                    lock (lockUpdateFileValue)
                    {
                        // File and cache change together under the lock, so later reads see the
                        // new value at once instead of after the next reload; if the write throws,
                        // the cache is left unchanged.
                        File.WriteAllText(path, keyValue,Encoding.Default); 
                        if (!keyFileValues.ContainsKey(keyName))
                        {
                            keyFileValues.Add(keyName, keyValue);

                        }
                        else
                        {
                            keyFileValues[keyName] = keyValue;

                        }
                    }

                }
            }
            catch (Exception ee)
            {
                // Failures go only to the debug output, and keyValue is returned whether or not it
                // was saved.
                Debug.Write("UpdateFileValueByKeyAndType" + ee.Message + ee.StackTrace);
            }
            return keyValue;
        }
    }
}
