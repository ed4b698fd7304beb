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
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
