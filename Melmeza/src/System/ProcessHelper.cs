/*
 * Finds processes by name with Process.GetProcessesByName, where the name is given without the
 * .exe extension, and closes them or waits for them to appear or disappear. CloseProcess tries a
 * graceful CloseMainWindow before falling back to Kill, then hands off to IsCloseProcess, which
 * polls by name every 500 ms and gives up after about 9.5 s. IsOpenProcess is the mirror wait for
 * at least one match, with an extra 500 ms pause once one is found.
 */
namespace System
{
    using Java.Lang;
    using System.Diagnostics;

    public class ProcessHelper
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CloseProcess(string processName) {
            Process[] processesByName = Process.GetProcessesByName(processName);
            if (processesByName.Length > 0) {
                for (int i = 0; i < processesByName.Length; i++) {
                    // CloseMainWindow only posts a close request, and HasExited is checked right
                    // after with no wait, so a process still shutting down is usually killed
                    // anyway.
                    if (processesByName[i].Responding && !processesByName[i].HasExited) {
                        processesByName[i].CloseMainWindow();
                        if (!processesByName[i].HasExited) {
                            processesByName[i].Kill();
                        }
                    }
                    else {
                        processesByName[i].Kill();
                    }
                }
                // Returns the result of waiting for every process with this name to vanish; with
                // no match at the start it returns true at once.
                return IsCloseProcess(processName);
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool HasProcess(string processName) {
            Process[] processesByName = Process.GetProcessesByName(processName);
            if (processesByName.Length != 0) {
                return true;
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsCloseProcess(string processName) {
            Process[] processesByName = Process.GetProcessesByName(processName);
            // i starts at 20 and is decremented before each test, so the 20th check with processes
            // still present returns false after 19 sleeps, about 9.5 s; an empty list at any check
            // returns true.
            for (int i = 20; processesByName.Length > 0; processesByName = Process.GetProcessesByName(processName)) {
                if (--i == 0) {
                    return false;
                }
                Thread.Sleep(500);
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsOpenProcess(string processName) {
            Process[] processesByName = Process.GetProcessesByName(processName);
            // Same countdown as IsCloseProcess, but it waits while no process with the name exists
            // and returns false after about 9.5 s without one.
            for (int i = 20; processesByName.Length == 0; processesByName = Process.GetProcessesByName(processName)) {
                if (--i == 0) {
                    return false;
                }
                Thread.Sleep(500);
            }
            // The extra pause gives a freshly found process half a second more before true is
            // returned.
            Thread.Sleep(500);
            return true;
        }
    }
}
