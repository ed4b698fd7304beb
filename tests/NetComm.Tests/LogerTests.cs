/*
 * Exercises Loger: the daily file name and folder, error, debug and info lines, queued writes that
 * reach the file only when flushed, direct writes when queueing is off, the timed background
 * flush, renaming a file that is over the size limit or left from an earlier start, and pruning
 * old files by age. Settings are changed through SaveFileValueByKeyAndType and reset to empty in
 * finally blocks. The static isQueueWriteLog and LogKeepDay values are restored by hand.
 */
using System;
using System.IO;
using System.Linq;
using UitilityFrameX.Global;
using Xunit;

namespace NetComm.Tests
{
    public class LogerTests : TestBase
    {
        [Fact]
        public void ErrorDebugAndInfoGoToTheDailyProgramLog()
        {
            var log = Loger.Instance;
            var home = Path.GetDirectoryName(log.LogDir); // the folder of the test that first used the logger
            Directory.CreateDirectory(log.LogDir); // which that test's clean-up may have removed
            try
            {
                Assert.Equal("OutPut", Path.GetFileName(log.LogDir));
                // The default logger's file is its fixed name followed by today's date as
                // yyyyMMdd, with a .log extension.
                Assert.Equal("程序日志" + DateTime.Now.ToString("yyyyMMdd") + ".log", Path.GetFileName(log.FilePath));
                log.FlashLog2Disk(); // what earlier tests left queued, so this test's lines are not past a full queue
                Loger.e("e1", new Exception("boom"));
                Loger.d("d1");
                Loger.i("i1");
                log.FlashLog2Disk();
                var text = log.GetAllText();
                // An error line joins "error-", the message, a fixed label and the exception
                // message.
                Assert.Contains("error-e1错误消息boom", text);
                Assert.Contains("debug-d1", text);
                Assert.Contains("info-i1", text);
            }
            finally
            {
                // Removes the first test's folder afterwards, unless that folder is this test's
                // own Dir, which TestBase handles.
                if (home != Dir) Directory.Delete(home, true);
            }
        }

        [Fact]
        public void QueuedLinesReachTheFileWhenFlushedUnlessQueueingIsOff()
        {
            var log = Loger.GetLoger("q");
            // A named logger writes to the OutPut folder under this test's Dir, in a file named
            // with its name and the date.
            Assert.Equal(Path.Combine(Dir, "OutPut", "q" + DateTime.Now.ToString("yyyyMMdd") + ".log"), log.FilePath);
            Assert.True(Loger.isQueueWriteLog);
            log.AddToFile("queued line");
            // While queueing is on, AddToFile only queues, so the line is absent until
            // FlashLog2Disk.
            Assert.DoesNotContain("queued line", log.GetAllText());
            log.FlashLog2Disk();
            // A flush writes a marker line before the queued lines.
            Assert.Contains("***队列日志1***", log.GetAllText());
            Assert.Contains("queued line", log.GetAllText());

            "isQueueWriteLog".SaveFileValueByKeyAndType("false");
            try
            {
                // A logger created after the setting is saved writes straight to its file.
                var direct = Loger.GetLoger("direct");
                direct.AddToFile("direct line");
                Assert.Contains("direct line", direct.GetAllText());
            }
            finally
            {
                "isQueueWriteLog".SaveFileValueByKeyAndType("");
                // The static flag is set back by hand as well as the setting being cleared, so
                // later tests queue again.
                Loger.isQueueWriteLog = true;
            }
        }

        [Fact]
        public void BackgroundThreadFlushesEveryConfiguredInterval()
        {
            "写日志时间间隔".SaveFileValueByKeyAndType("1");
            try
            {
                var log = Loger.GetLoger("bg");
                log.AddToFile("later");
                // No explicit flush: only the background thread, running at the configured
                // interval, can get the line into the file within 5 seconds.
                Assert.True(WaitUntil(() => log.GetAllText().Contains("later"), 5000));
            }
            finally
            {
                "写日志时间间隔".SaveFileValueByKeyAndType("");
            }
        }

        [Fact]
        public void LogOverTheSizeLimitOrLeftFromAnEarlierStartIsRenamedAside()
        {
            "logfileMaxSize".SaveFileValueByKeyAndType("1");
            try
            {
                var log = Loger.GetLoger("rot");
                // 1048576 bytes is exactly the 1 MB limit.
                File.WriteAllText(log.FilePath, new string('x', 1048576));
                log.RenameLogFile();
                Assert.True(File.Exists(log.FilePath)); // exactly 1 MB is not over the limit
                // One more byte takes the file to 1048577 bytes, over the limit, so the next
                // RenameLogFile moves it aside.
                File.AppendAllText(log.FilePath, "y");
                log.RenameLogFile();
                Assert.False(File.Exists(log.FilePath));
                var moved = Assert.Single(Directory.GetFiles(log.LogDir, "rot*.log.*.log"));
                // The moved file keeps its name and adds four digits and ".log".
                Assert.Matches(@"\.log\.\d{4}\.log$", moved);
                Assert.Equal(1048577, new FileInfo(moved).Length);

                var daily = Path.Combine(Dir, "OutPut", "restart" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // A dated file already present before the logger is created is renamed aside when
                // GetLoger builds it.
                File.WriteAllText(daily, "yesterday's run");
                Loger.GetLoger("restart");
                Assert.False(File.Exists(daily));
                Assert.Single(Directory.GetFiles(log.LogDir, "restart*.log.*.log"));
            }
            finally
            {
                "logfileMaxSize".SaveFileValueByKeyAndType("");
            }
        }

        [Fact]
        public void DeleteLogerKeepsTheFilesOfTheLastLogKeepDaysButAtLeastThree()
        {
            Loger.LogPath = Path.Combine(Dir, "logs");
            var outDir = Path.Combine(Loger.LogPath, "OutPut");
            Directory.CreateDirectory(outDir);
            for (int i = 0; i < 6; i++)
            {
                var f = Path.Combine(outDir, "old" + i + ".log");
                File.WriteAllText(f, "x");
                // The six files are 0 to 5 days old.
                File.SetLastWriteTime(f, DateTime.Now.AddDays(-i));
            }
            var keep = GlobalConfig.LogKeepDay;
            try
            {
                GlobalConfig.LogKeepDay = 4;
                Loger.DeleteLoger();
                // Keeping 4 days leaves the files aged 0 to 3.
                Assert.Equal(new[] { "old0.log", "old1.log", "old2.log", "old3.log" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
                GlobalConfig.LogKeepDay = 1;
                Loger.DeleteLoger();
                // A setting of 1 still keeps three days of files, so the 2-day-old file stays.
                Assert.Equal(new[] { "old0.log", "old1.log", "old2.log" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
                for (int i = 0; i < 4; i++) File.WriteAllText(Path.Combine(outDir, "today" + i + ".log"), "x"); // today's files, one per logger
                Loger.DeleteLoger();
                // The minimum counts days, not files, so four more files from today still leave
                // all 7.
                Assert.Equal(7, Directory.GetFiles(outDir).Length);
            }
            finally
            {
                GlobalConfig.LogKeepDay = keep;
            }
        }
    }
}
