/*
 * Tests three helpers against the real system. ProcessHelper must find and close a process by its
 * name, DosHelper must run commands through a cmd.exe found on PATH, and Init.ConnectString must
 * read con.ini from the program folder. The DosHelper test puts the stubs folder found by
 * FindStubs first on PATH and restores the old PATH in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using Melmeza.UitilityFrame.Inits;
using UitilityFrameX.IO;
using Xunit;

namespace NetComm.Tests
{
    public class SystemHelperTests : TestBase
    {
        [Fact]
        public void ProcessHelperSeesAndClosesAProcessByName()
        {
            // A copy of sleep under a name no other process has, so closing by name touches only ours.
            var name = "nct" + Guid.NewGuid().ToString("n").Substring(0, 8);
            var exe = Path.Combine(Dir, name);
            // The copy of /bin/sleep runs under the file's name, so the process name is the unique
            // name; it needs user execute permission to start.
            File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Assert.False(ProcessHelper.HasProcess(name));
            using var p = Process.Start(exe, "30");
            try
            {
                Assert.True(ProcessHelper.IsOpenProcess(name));
                Assert.True(ProcessHelper.HasProcess(name));
                Assert.True(ProcessHelper.CloseProcess(name));
                Assert.True(p.WaitForExit(5000));
                Assert.False(ProcessHelper.HasProcess(name));
                // Closing a name that has no running process still reports true.
                Assert.True(ProcessHelper.CloseProcess(name));
            }
            finally
            {
                // Kills the copy if an assert failed before it was closed.
                if (!p.HasExited) p.Kill();
            }
        }

        [Fact]
        public void DosHelperRunsCommandsThroughCmd()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", FindStubs() + Path.PathSeparator + path);
            try
            {
                // The output comes back with its trailing newline, exactly as the cmd.exe from
                // stubs printed it.
                Assert.Equal("hi\n", DosHelper.Instance.RunCommand("echo hi"));
                var file = Path.Combine(Dir, "made.txt");
                // The command redirects its output into the file, which the next line reads back.
                DosHelper.Instance.CallExe("echo done > '" + file + "'");
                Assert.Equal("done\n", File.ReadAllText(file));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ConnectStringIsReadFromConIniOnceItExists()
        {
            // ConnectString is process-wide, so it is cleared both before and after the test; it
            // stays null while con.ini is missing.
            Init.ConnectString = null;
            try
            {
                Assert.Null(Init.ConnectString);
                File.WriteAllText(Path.Combine(Dir, "con.ini"), "Server=127.0.0.1;Database=d");
                Assert.Equal("Server=127.0.0.1;Database=d", Init.ConnectString);
                File.WriteAllText(Path.Combine(Dir, "con.ini"), "changed");
                Assert.Equal("Server=127.0.0.1;Database=d", Init.ConnectString); // kept once loaded
            }
            finally
            {
                Init.ConnectString = null;
            }
        }

        static string FindStubs()
        {
            // Walks up from the test binary folder to the first parent that holds stubs/cmd.exe,
            // and throws if no parent does.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "cmd.exe")))
                    return Path.Combine(d.FullName, "stubs");
            throw new InvalidOperationException("stubs/cmd.exe not found above " + AppContext.BaseDirectory);
        }
    }
}
