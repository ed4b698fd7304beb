using System;
using System.Threading;
using System.Diagnostics;

using nat123client;

namespace ConsoleLauncher
{
    class Program
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Main(string[] e)
        {
            try
            {
                System.Console.WriteLine("**********nat123 for linux***************");
                System.Console.WriteLine("initing...");
                bool i = false;
                MainActivity m = new MainActivity();
                m.OnCreate();
                System.Threading.Thread.Sleep(3000);
                System.Console.WriteLine("init sucess");
                System.Console.WriteLine("loading login...");
                System.Threading.Thread.Sleep(3000);
                LoginActivity x = new LoginActivity();
                string y = "", z = "", aa = "", ab, ac;
                // e[0] is the mode or relaunch command, e[1] the username and e[2] the password; when
                // only the username is given (as a relaunch gives it) the password is that of the
                // stored login of the same user.
                bool ad = e.Length >= 1;
                bool ae = e.Length >= 2;
                bool af;
                bool ai;
                bool aj;
                bool ak;
                bool al;
                bool am;
                bool an;
                bool ao;
                bool ap;
                bool aq;
                bool ar;
                bool at;
                bool au;
                bool aww;
                if (ad)
                {
                    aa = e[0].Trim();
                }
                if (ae)
                {
                    y = e[1].Trim();
                    z = e.Length >= 3 ? e[2].Trim() : StoredPassword(y);
                }
                // In service mode the service starts and then the stored encodeInfo is checked
                // every 10 seconds; once it is empty the loop ends and control falls through to
                // the interactive login below.
                af = aa == "service";
                if (af)
                {
                    System.Console.WriteLine("garvador is running....");
                    MainService ag = new MainService();
                    ag.OnStartCommand(null, null, 0);
                    while (aww = true)
                    {
                        System.Threading.Thread.Sleep(10000);
                        string ah = ExtFunction.FileKeyValue("encodeInfo", ".ec");
                        ai = ExtFunction.IsEmpty(ah);
                        if (ai)
                        {
                            System.Console.WriteLine("garvador not login,login please....");
                            break;
                        }
                    }
                }
                ab = string.Format("nat123linux{0}", AppInfo.VersionInfo.text);
                System.Console.WriteLine("Thank you for using " + ab);
                while (!i)
                {
                    System.Console.WriteLine("please enter your nat123 username(enter x to exit):");
                    // Argument values are used only on the first pass; after a failed login both
                    // are cleared, so later passes prompt.
                    aj = ExtFunction.IsEmpty(y);
                    if (aj)
                    {
                        y = System.Console.ReadLine();
                    }
                    // Entering x ends the loop with i still false, so the running loop and the
                    // relaunch are both skipped.
                    ak = y == "x";
                    if (ak)
                    {
                        break;
                    }
                    System.Console.WriteLine("please enter your nat123 password(enter x to exit):");
                    al = ExtFunction.IsEmpty(z);
                    if (al)
                    {
                        z = System.Console.ReadLine();
                    }
                    am = z == "x";
                    if (am)
                    {
                        break;
                    }
                    an = !ExtFunction.IsEmpty(y) && !ExtFunction.IsEmpty(z);
                    if (an)
                    {
                        x.OnCreate(y, z);
                        i = x.btnDl_Click();
                    }
                    else
                    {
                        System.Console.WriteLine("input error! username and password cannot be empty!");
                    }
                    ao = !i;
                    if (ao)
                    {
                        ab = string.Format("nat123linux{0}", AppInfo.VersionInfo.text);
                        System.Console.WriteLine("press any key to Continue...");
                        System.Console.ReadKey();
                        System.Console.Clear();
                        System.Console.WriteLine("**********nat123 for linux***************");
                        System.Console.WriteLine("Thank you for using " + ab);
                        y = "";
                        z = "";
                    }
                }
                // Cleared so that a failed or cancelled login never reaches the relaunch step.
                ac = "";
                ap = i;
                if (ap)
                {
                    aww = true;
                    while (aww)
                    {
                        try
                        {
                            System.Console.Clear();
                            System.Console.WriteLine("**********nat123 for linux***************");
                            System.Console.WriteLine("**********Thank you for using nat123");
                            System.Console.WriteLine(DateTime.Now.ToString() + ":" + ab + " service is running...");
                            System.Console.WriteLine("welcome for " + y + "!");
                            System.Console.WriteLine("remote manage nat or dns please visit http://www.tunnel-portal.example/");
                            System.Console.WriteLine("enter x to exit, Press Ctrl+a d(Hold Ctrl, in turn according to the A, D) to hide nat123 to backgroup");
                            ac = System.Console.ReadLine().ToLower();
                            aq = ac == "x";
                            if (aq)
                            {
                                break;
                            }
                            // h leaves the loop with ac set to h, which triggers the background
                            // relaunch further down.
                            ar = ac == "h";
                            if (ar)
                            {
                                break;
                            }
                            aww = true;
                        }
                        catch (Exception ex)
                        {
                            Loger.e("while出错", ex);
                            System.Console.WriteLine("运行出错" + ExtFunction.ToStringTry(ex.Message) + ExtFunction.ToStringTry(ex.StackTrace));
                            // After an error the screen is not redrawn for a minute.
                            System.Threading.Thread.Sleep(60000);
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                at = ac == "h";
                if (at)
                {
                    // A first argument that is empty, at most 4 characters long or a single word (a
                    // mode such as service or autologin, not a command) is replaced by the default
                    // relaunch command in autologin mode.
                    au = ExtFunction.IsEmpty(aa) || !(aa.Length > 4) || aa.IndexOf(' ') < 0;
                    if (au)
                    {
                        aa = "mono nat123linux.sh autologin";
                    }
                    // Character 34 is the double quote; this strips double quotes from both ends
                    // of the command before the arguments are appended.
                    aa = aa.Trim(System.Convert.ToChar(34));
                    // Appends the username as the second argument; the relaunched process takes the
                    // password of the stored login, so it is not shown on a command line.
                    aa += string.Format(" {0}", QuoteShellArgument(y));
                    RunShellCommand(aa);
                }
            }
            catch (Exception z)
            {
                Loger.e("main启动出错", z);
                System.Console.WriteLine("启动出错" + ExtFunction.ToStringTry(z.Message) + ExtFunction.ToStringTry(z.StackTrace));
            }
        }

        private static string StoredPassword(string user)
        {
            string[] info = UitilityFrameX.IO.Encoder.Instance.Decode(ExtFunction.RealFileKeyValue("encodeInfo", ".ec")).Split(',');
            return info.Length > 1 && info[0] == user ? info[1] : "";
        }

        private static string QuoteShellArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }
            // Wraps the value in single quotes for sh and turns each embedded quote into '\'' so
            // it cannot end the quoting; for example ab'c becomes 'ab'\''c', and null becomes ''.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RunShellCommand(string e)
        {
            try
            {
                Process i = new Process();
                i.StartInfo.FileName = "sh";
                i.StartInfo.UseShellExecute = false;
                i.StartInfo.RedirectStandardInput = true;
                i.StartInfo.RedirectStandardOutput = false;
                i.StartInfo.RedirectStandardError = false;
                i.StartInfo.CreateNoWindow = true;
                i.Start();
                // The command goes to sh on standard input, and the following exit makes the shell
                // end once it has run.
                i.StandardInput.WriteLine(e);
                i.StandardInput.WriteLine("exit");
                // Waits for the shell only, not for a program it started in the background, which
                // keeps the console's output and not a pipe of this process.
                i.WaitForExit();
                i.Close();
            }
            catch (Exception z)
            {
                Loger.e("RunSh出错", z);
            }
        }
    }
}
