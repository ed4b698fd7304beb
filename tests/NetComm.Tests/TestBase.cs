using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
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
            PointAt(Dir);
        }

        /// <summary>Makes dir the program's folder: settings, logs and the cached settings folder.</summary>
        public static void PointAt(string dir)
        {
            UitilityFrameX.Common.StartUpPath = dir;
            Loger.LogPath = dir;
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

        /// <summary>Each connection: handle(data) answers, and false closes it.</summary>
        public static void Serve(TcpListener listener, Func<NetworkStream, byte[], bool> handle)
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { return; }
                new Thread(() =>
                {
                    var ns = c.GetStream();
                    var buf = new byte[4096];
                    int n;
                    try { while ((n = ns.Read(buf, 0, buf.Length)) > 0 && handle(ns, buf.Take(n).ToArray())) { } } catch { }
                    c.Close();
                }) { IsBackground = true }.Start();
            }
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
