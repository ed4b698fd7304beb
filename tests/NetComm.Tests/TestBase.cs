using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetComm.Tests
{
    /// <summary>
    /// Gives each test its own temporary program folder.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Dir;

        protected TestBase()
        {
            Dir = Path.Combine(Path.GetTempPath(), "netcomm-test-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(Dir);
            UitilityFrameX.Common.StartUpPath = Dir;
            Loger.LogPath = Dir;
            // The settings folder is cached statically on first use; point it at this test's folder.
            UitilityFrameX.Config.KeyValueDal.CheckDir(true);
        }

        /// <summary>A key no other test uses (settings and caches are process-wide).</summary>
        protected static string Key() => "t" + Guid.NewGuid().ToString("n");

        /// <summary>Polls until the condition holds or the time is up.</summary>
        protected static bool WaitUntil(Func<bool> condition, int ms)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
