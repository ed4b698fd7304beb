/*
 * Writes timestamped text lines, each tagged by level, into one file per day under LogPath\OutPut.
 * Four static instances are created lazily, one per file-name prefix. Each is replaced by a fresh
 * instance when the calendar date changes, and the replacement takes over the ShowMessasge
 * callback. A Write*Log method checks its GlobalConfig switch, adds a level prefix and echoes the
 * text to the debugger output. AddToFile then stamps the time and either queues the text or
 * appends it at once. Each instance's own thread flushes its queue periodically and checks the
 * file size for rotation. All file access goes through one static lock.
 */
using System.Threading;
using UitilityFrameX.Config;
using UitilityFrameX.Global;

using System.Linq;
using System.Text;
using System.Collections.Generic;


namespace System
{
    /// <summary>
    /// 日志类
    /// </summary>
    public class Loger
    {
       
                           
        

        
        #region 字段
       
       
        /// <summary>
        /// Started by the constructor; its loop has no exit, so it runs for the rest of the
        /// process.
        /// </summary>
        Thread writeDiskThread;
        
        /// <summary>
        /// 在输出窗口输出日志
        /// </summary>
        public static bool isVsDebug = false;

        /// <summary>
        /// 后台写输出到硬盘
        /// </summary>
        public static bool isQueueWriteLog = false;


        #endregion

        #region 属性

        
        /// <summary>
        /// Receives each text after it has been appended to the file.
        /// </summary>
        public Action<string> ShowMessasge = null;
        /// <summary>
        /// 文件名称
        /// </summary>
        public string fileName = "Dll.log";
        /// <summary>
        /// 保存路径
        /// </summary>
        public string FilePath = "";

        public static string LogPath = UitilityFrameX.Common.StartUpPath;

        public string LogDir = "";

        /// <summary>
        /// The day this instance was created for; the static properties compare its yyyyMMdd with
        /// today's to decide on a replacement.
        /// </summary>
        public DateTime CurrentDateTime = DateTime.Now;

        /// <summary>
        /// Holds texts that await a flush; each access is guarded by lok_queue.
        /// </summary>
        private Queue<string> queueMsg = new Queue<string>();

        
        #endregion

        #region 构造

        public Loger()
        {
           

            try
            { 
                writeDiskThread = new Thread(WriteDiskThread);
                writeDiskThread.IsBackground = true;
                writeDiskThread.Start();
            }
            catch (Exception ex)
            {

                // A failure to start the thread is reported and the instance is still created, but
                // then it never flushes queued texts.
                KeyValueDal.WriteLog("Loger new出错", ex);
            }
        }

        /// <summary>
        /// Each static shortcut forwards to one instance: messages without a device number go to
        /// the app log through Instance, and the overloads with one go to InstanceDev.
        /// </summary>
        public static void e(string msg, Exception ex)
        {
            Instance.WriteErrorLog( msg,  ex);
        }

        public static void e(string devNum, string msg, Exception ex)
        {
            InstanceDev.WriteErrorLog(devNum, msg, ex);
        }

        public static void d(string msg)
        {
            Instance.WriteDebugLog(msg);
        }

        public static void d(string devNum,string msg)
        {
            InstanceDev.WriteDebugLog(devNum,  msg);
        }

        public static void i(string msg)
        {
            Instance.WriteInfoLog(msg);
        }

        #endregion
        //写到磁盘线程
        int num = 0;//写了队列后的时间
        public  void WriteDiskThread()
        {
            while (true)
            {
                try
                {
                    // The interval is re-read on every pass, so a change in the config file
                    // applies without a restart. The default is 10 seconds, and any value under
                    // one second, such as 0, is raised to 1000 ms.
                    var sleep = ExtFunction.FileKeyValueEx("写日志时间间隔", "10", ".txt").ToIntTry() * 1000;

                    if(sleep < 1000)
                    {
                        sleep = 1000;
                    }
                    Thread.Sleep(sleep);

                    FlashLog2Disk();
                    num += sleep;
                    // With the default 10 s interval the check runs on the 13th pass: 12 × 10000 =
                    // 120000 is not greater than 120000, but 130000 is.
                    if (num > 1000*120)
                    {
                        num = 0;
                        RenameLogFile();
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        KeyValueDal.WriteLog("WriteDiskThread 写log队列出错", ex);
                    }
                    catch
                    {
                        // If even the fallback report fails, a short pause keeps the loop from
                        // spinning on back-to-back failures.
                        Thread.Sleep(300);

                    }


                }
            }
        }
        /// <summary>
        /// 把队列的日志写入硬盘
        /// </summary>
        public void FlashLog2Disk()
        {
            try
            {
                // The whole queue is drained into one buffer under the queue lock, with a header
                // that gives the count. It is written by a single WriteToFile call after the lock
                // is released, so callers enqueueing meanwhile do not wait on disk I/O.
                StringBuilder msg = null;
                //把队列的消息全部写入硬盘
                int num = 0;
                lock (lok_queue)
                {


                    while (queueMsg.Count > 0)
                    {
                        if (msg == null)
                        {
                            msg = new StringBuilder();
                            msg.Append("\r\n***队列日志" + queueMsg.Count + "***\r\n");

                        }

                        msg.Append(queueMsg.Dequeue());
                        // At most 10000 entries are taken per flush; beyond that the rest of the
                        // queue is discarded by swapping in an empty queue, and the header records
                        // how many remained.
                        if (++num > 10000)
                        {
                            KeyValueDal.WriteLog("FlashLog2Disk出现死循环" + num);
                            msg.Append("\r\n***队列日志" + queueMsg.Count + "***\r\n");
                            queueMsg = new Queue<string>();
                            Thread.Sleep(1000);
                            break;
                        }

                      
                    }
                }
                if (msg != null)
                {
                    WriteToFile(msg.ToString());
                }
               
            }
            catch (Exception ex)
            {

                KeyValueDal.WriteLog("FlashLog2Disk出错", ex);
            }
        }

        //文件换名字
        public  void RenameLogFile(bool bForce = false)
        {
            try
            { 
                if (string.IsNullOrEmpty(FilePath))
                {
                    FilePath = System.IO.Path.Combine(LogPath, fileName);
                }
                if (!string.IsNullOrEmpty(FilePath))
                {
                    lock (lok_writeDiskThread)
                    {
                        if (System.IO.File.Exists(FilePath))
                        {

                            System.IO.FileInfo fileinfo = new System.IO.FileInfo(FilePath);
                            var logfileMAx = ExtFunction.FileKeyValueEx("logfileMaxSize", "5", ".txt").ToIntTry();
                            // 1048576 bytes is one MiB; with the default of 5 the limit is 5242880
                            // bytes.
                            if (fileinfo.Length > 1048576 * logfileMAx || (bForce && fileinfo.Length>0))
                            {
                                var newName = FilePath + "." + System.DateTime.Now.ToString("HHmm") + ".log";

                                // When a file with that minute's name already exists, the rename
                                // is skipped and writing continues in the current file.
                                if (!System.IO.File.Exists(newName))
                                {
                                    System.IO.File.Move(FilePath, newName); //将一个文件从一个路径移动到另一个路径，相当于文件改名。注意当源文件与目的文件路径相同时，会引发异常。

                                }

                            }

                        }
                    }
                }
            }
            catch(Exception ex)
            {

                KeyValueDal.WriteLog("RenameLogFile出错", ex);
            }
        }

        /// <summary>
        /// Same lazy, once-a-day replacement as InstanceApp, for the "其它日志" prefix.
        /// </summary>
        public static Loger InstanceDll
        {
            get
            {
                if (instanceDll == null)
                {
                    instanceDll = GetLoger("其它日志");

                }
                else
                {
                    if (instanceDll.CurrentDateTime.ToString("yyyyMMdd") != DateTime.Now.ToString("yyyyMMdd"))
                    {
                        var temp = GetLoger("其它日志");
                        temp.ShowMessasge = instanceDll.ShowMessasge;
                        instanceDll = temp;
                      
                    }
                }
                return instanceDll;
            }
            
        }


        /// <summary>
        /// 静态Instance对象,每天一换
        /// </summary>
        public static Loger Instance
        {
            get
            {

                return InstanceApp;
               
            }
            
        }

        /// <summary>
        /// Deletes expired files, makes sure OutPut exists, and points the new instance at
        /// OutPut\&lt;fileName&gt;&lt;yyyyMMdd&gt;.log, creating that file if it is absent. It
        /// reloads the static flags and returns null if any step throws.
        /// </summary>
        public static Loger GetLoger(string fileName)
        {
            try
            { 
                //删除过期日志
                DeleteLoger();
                Loger loger = new Loger();
                loger.fileName= fileName;
                loger.LogDir = System.IO.Path.Combine(LogPath, "OutPut");
                if (!System.IO.Directory.Exists(loger.LogDir))
                {
                    System.IO.Directory.CreateDirectory(loger.LogDir);
                }
                loger.CurrentDateTime = DateTime.Now;
                loger.FilePath = System.IO.Path.Combine(loger.LogDir, fileName + loger.CurrentDateTime.ToString("yyyyMMdd") + ".log");


                if (!System.IO.File.Exists(loger.FilePath))
                {
                    lock (lok_writeDiskThread)
                    {
                        System.IO.File.Create(loger.FilePath).Close();
                    }
                }
                isVsDebug = ExtFunction.FileKeyValueEx("isVsDebug", "false", ".txt").ToBoolTry();
                isQueueWriteLog = ExtFunction.FileKeyValueEx("isQueueWriteLog", "true", ".txt").ToBoolTry();
              
                // A forced rotation moves aside any non-empty file already written for today, so
                // each new instance starts with an empty file.
                loger.RenameLogFile(true);

                return loger;
            }
            catch(Exception ex)
            {
                KeyValueDal.WriteLog("GetLoger出错", ex);

                return null;
            }
        }

        /// <summary>
        /// 删除过期日志
        /// </summary>
        public static void DeleteLoger()
        {


            string logDir = System.IO.Path.Combine(LogPath, "OutPut");
           
            if (!System.IO.Directory.Exists(logDir))
            {
                System.IO.Directory.CreateDirectory(logDir);
            }
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(logDir);
            System.IO.FileInfo[] files = dirInfo.GetFiles();
            var logKeepDay = GlobalConfig.LogKeepDay;

            if(logKeepDay <=3)
            {
                logKeepDay = 3;
            }

            var total = files.Count();
            //删除logKeepDay天前写入的文件，剩下最近logKeepDay天的文件。
            if(total > 0)
            {
                // The query is lazy; it is evaluated by the foreach, inside the file lock.
                var topDeleteFile = files.Where(t => t.LastWriteTime < DateTime.Now.AddDays(-logKeepDay));
                lock (lok_writeDiskThread)
                {
                    foreach (var file in topDeleteFile)
                    {
                        file.Delete();
                    }
                }
            }
            

           
        }

        /// <summary>
        /// Created on first use and replaced once the date changes. Because the path includes the
        /// date, the day after creation a new file is started with the same prefix.
        /// </summary>
        public static Loger InstanceApp
        {
            get
            {
                if (instanceApp == null)
                {
                    instanceApp = GetLoger("程序日志");
                }
                else
                {
                    if (instanceApp.CurrentDateTime.ToString("yyyyMMdd") != DateTime.Now.ToString("yyyyMMdd"))
                    {
                        var temp = GetLoger("程序日志");
                        temp.ShowMessasge = instanceApp.ShowMessasge;
                        instanceApp = temp;
                    }
                }
                return instanceApp;
            }

        }

        /// <summary>
        /// Same pattern as InstanceApp, for the "消息日志" prefix.
        /// </summary>
        public static Loger InstanceInfo
        {
            get
            {
                if (instanceInfo == null)
                {
                    instanceInfo = GetLoger("消息日志");
                }
                else
                {
                    if (instanceInfo.CurrentDateTime.ToString("yyyyMMdd") != DateTime.Now.ToString("yyyyMMdd"))
                    {
                        var temp = GetLoger("消息日志");
                        temp.ShowMessasge = instanceInfo.ShowMessasge;
                        instanceInfo = temp;
                    }
                }
                return instanceInfo;
            }

        }

        /// <summary>
        /// Same pattern as InstanceApp, for the "用户日志" prefix; the device-numbered shortcuts write
        /// here.
        /// </summary>
        public static Loger InstanceDev
        {
            get
            {
                if (instanceDev == null)
                {
                    instanceDev = GetLoger("用户日志");
                }
                else
                {
                    if (instanceDev.CurrentDateTime.ToString("yyyyMMdd") != DateTime.Now.ToString("yyyyMMdd"))
                    {
                        var temp = GetLoger("用户日志");
                        temp.ShowMessasge = instanceDev.ShowMessasge;
                        instanceDev = temp;
                    }
                }
                return instanceDev;
            }

        }

        /// <summary>
        /// EnableLog is a master switch checked before queueing. The timestamp is taken here, so
        /// queued texts keep the time they were logged rather than the time they were flushed. A
        /// null message becomes an empty line.
        /// </summary>
        public void AddToFile(string msg)
        {
            if (!GlobalConfig.EnableLog)
            {
                return;
            }
            if (msg == null)
            {
                msg = "";
            }
            msg += "\r\n";
            msg = DateTime.Now.ToString() + "：" + msg;

            if (isQueueWriteLog)
            { 
                lock (lok_queue)
                {
                    queueMsg.Enqueue(msg);
                }
            }
            else
            {
                WriteToFile(msg);
            }



        }

        /// <summary>
        /// Static, so file creation, append, read, rename and delete are serialized across all
        /// instances and all log files.
        /// </summary>
        static object lok_writeDiskThread = new object();

        /// <summary>
        /// Per instance, so each instance's queue is locked separately from the others.
        /// </summary>
        object lok_queue = new object();

        private static Loger instanceDll = null;
        private static Loger instanceApp = null;
        private static Loger instanceInfo = null;
        private static Loger instanceDev = null;

        /// <summary>
        /// Returns "" when writing is stopped; otherwise it returns the text even if the write
        /// failed, since failures go only to the debugger output. ShowMessasge is called only after
        /// a successful append.
        /// </summary>
        private string WriteToFile(string msg)
        {
            if (isStopWriteFile)
            {
                return "";
            }
            try
            {
                if (string.IsNullOrEmpty(FilePath))
                {
                    FilePath = System.IO.Path.Combine(LogPath, fileName);
                }
                if (!System.IO.File.Exists(FilePath))
                {

                    System.IO.File.Create(FilePath).Close();
                }
                if (System.IO.File.Exists(FilePath))
                {
                    lock (lok_writeDiskThread)
                    {

                        System.IO.File.AppendAllText(FilePath, msg);//向文件尾部追加内容。

                    }
                }
                if (ShowMessasge != null)
                {
                    ShowMessasge(msg);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + "：" + ex.Message);
            }
            return msg;
        }

       

        /// <summary>
        /// Returns the whole current file read under the file lock, or "" if it is missing or
        /// cannot be read.
        /// </summary>
        public string GetAllText()
        {
            try
            {

                if (string.IsNullOrEmpty(FilePath))
                {
                    FilePath = System.IO.Path.Combine(LogPath, fileName);
                }
                if (System.IO.File.Exists(FilePath))
                {
                    lock (lok_writeDiskThread)
                    {

                        return System.IO.File.ReadAllText(FilePath);
                    }


                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + "：" + ex.Message);
            }
            return "";
        }
        
        /// <summary>
        /// Static stop switch checked by WriteToFile; it affects queued flushes too, since they go
        /// through WriteToFile.
        /// </summary>
        public static bool isStopWriteFile = false;


        /// <summary>
        /// Passes when isVsDebug is set or EnableDebugLog is on, and echoes to the debugger output
        /// before AddToFile applies EnableLog.
        /// </summary>
        public void WriteDebugLog(string msg)
        {
            if (isVsDebug)
            {

            }
            else
            {
                if (!GlobalConfig.EnableDebugLog)
                {
                    return;
                }
            }

            msg = "debug-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        /// <summary>
        /// The info, sql, diagnostics and console writers follow one pattern: each has its own
        /// GlobalConfig switch and prefix, and isVsDebug has no effect on them.
        /// </summary>
        public void WriteInfoLog(string msg)
        {
            if (!GlobalConfig.EnableInfoLog)
            {
                return;
            }
            msg = "info-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        public void WriteSqlLog(string msg)
        {
            if (!GlobalConfig.IsLogSql)
            {
                return;
            }
            msg = "sql-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        public void WriteDiagnosticsDebugLog(string msg)
        {
            if (!GlobalConfig.EnableDiagnostLog)
            {
                return;
            }
            msg = "diagnost-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        public void WriteConsoleDebugLog(string msg)
        {
            if (!GlobalConfig.EnableConsoleLog)
            {
                return;
            }
            msg = "Console-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        /// <summary>
        /// ex must not be null, because its Message is read directly. The method returns the
        /// composed text, or "" when it is filtered out.
        /// </summary>
        public string WriteErrorLog(string msg, Exception ex)
        {
            string preFix = "";
            if (isVsDebug)
            {
            }
            else
            {
                if (!GlobalConfig.EnableErrorLog)
                {
                    return "";
                }
            }
            preFix = "error-" + msg;
            if (ex.Message != null)
                preFix += "错误消息" + ex.Message;
            if (ex.StackTrace != null)
                preFix += "堆椎信息" + ex.StackTrace;

            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + preFix);
            AddToFile(preFix);
            return preFix;

        }

        /// <summary>
        /// Unlike WriteErrorLog, this is filtered only by EnableFatalLog, and isVsDebug does not
        /// bypass the switch.
        /// </summary>
        public string WriteFatalLog(string msg, Exception ex)
        {
            if (!GlobalConfig.EnableFatalLog)
            {
                return "";
            }
            string preFix = "fatal-" + msg;
            if (ex.Message != null)
                preFix += "错误消息" + ex.Message;
            if (ex.StackTrace != null)
                preFix += "堆椎信息" + ex.StackTrace;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + preFix);
            AddToFile(preFix);
            return preFix;
        }

        /// <summary>
        /// Outside isVsDebug, device output passes when EnableAllDevLog is on, or when EnableDevLog
        /// is on and DebugDevNum.IndexOf finds dev. The device number is placed directly before the
        /// message, with no separator.
        /// </summary>
        public void WriteDebugLog(string dev, string msg)
        {
            if (isVsDebug)
            {

            }
            else
            {
                if (GlobalConfig.EnableAllDevLog || (GlobalConfig.EnableDevLog && GlobalConfig.DebugDevNum.IndexOf(dev) >=0))
                {

                }
                else
                {
                    return;
                }
            }
            if (string.IsNullOrEmpty(dev))
                dev = "";
            msg = dev + msg;
            msg = "DevDebug-" + msg;
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + msg);
            AddToFile(msg);
        }

        /// <summary>
        /// Uses the same device filter as the device debug writer, and like WriteErrorLog it
        /// requires a non-null ex.
        /// </summary>
        public string WriteErrorLog(string dev, string msg, Exception ex)
        {
            string preFix = "";
            if (isVsDebug)
            {

            }
            else
            {
                if (GlobalConfig.EnableAllDevLog || (GlobalConfig.EnableDevLog && GlobalConfig.DebugDevNum.IndexOf(dev) >=0))
                {

                }
                else
                {
                    return "";
                }
            }
            if (string.IsNullOrEmpty(dev))
                dev = "";

            msg = dev + msg;
            preFix = "DevError-" + msg;
            if (ex.Message != null)
                preFix += "错误消息" + ex.Message;
            if (ex.StackTrace != null)
                preFix += "堆椎信息" + ex.StackTrace;

            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString() + preFix);
            AddToFile(preFix);
            return preFix;

        }

    }

}
