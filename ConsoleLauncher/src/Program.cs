/*
 * Runs a console client: it initializes, optionally runs service mode, logs in from arguments or
 * the keyboard, then shows a status screen until the user exits or sends it to the background.
 * Main runs these stages in order, and they share userName, passWord, command and input. Arguments
 * fill the credentials only for the first login attempt. The value of input left by the status
 * loop decides whether a relaunch happens. The relaunch builds a shell line with
 * QuoteShellArgument and feeds it to sh through RunShellCommand.
 */
using System;
using System.Threading;
using System.Diagnostics;

using nat123client;

namespace ConsoleLauncher
{
    class Program
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Main(string[] args)
        {
            try
            {
                System.Console.WriteLine("**********nat123 for linux***************");
                System.Console.WriteLine("initing...");
                bool isLogin = false;
                MainActivity mainActivity = new MainActivity();
                mainActivity.OnCreate();
                System.Threading.Thread.Sleep(3000);
                System.Console.WriteLine("init sucess");
                System.Console.WriteLine("loading login...");
                System.Threading.Thread.Sleep(3000);
                LoginActivity loginActivity = new LoginActivity();
                string userName = "", passWord = "", command = "", versionName, input;
                // args[0] is the mode or relaunch command, args[1] the username and args[2] the
                // password; when only the username is given (as a relaunch gives it) the password
                // is that of the stored login of the same user.
                if (args.Length >= 1)
                {
                    command = args[0].Trim();
                }
                if (args.Length >= 2)
                {
                    userName = args[1].Trim();
                    // If the stored login belongs to another user or has no password part,
                    // StoredPassword returns an empty string, so the login loop asks for the
                    // password at the keyboard.
                    passWord = args.Length >= 3 ? args[2].Trim() : StoredPassword(userName);
                }
                // In service mode the loop checks the saved login value every ten seconds and
                // leaves once it reads empty; execution then falls through to the interactive
                // login, while a value that stays set keeps the loop going forever.
                if (command == "service")
                {
                    System.Console.WriteLine("garvador is running....");
                    MainService mainService = new MainService();
                    mainService.OnStartCommand(null, null, 0);
                    while (true)
                    {
                        System.Threading.Thread.Sleep(10000);
                        string encodeInfo = ExtFunction.FileKeyValue("encodeInfo", ".ec");
                        if (ExtFunction.IsEmpty(encodeInfo))
                        {
                            System.Console.WriteLine("garvador not login,login please....");
                            break;
                        }
                    }
                }
                versionName = string.Format("nat123linux{0}", AppInfo.VersionInfo.text);
                System.Console.WriteLine("Thank you for using " + versionName);
                while (!isLogin)
                {
                    System.Console.WriteLine("please enter your nat123 username(enter x to exit):");
                    // The prompt is printed even when a username came from the arguments; only the
                    // console read is skipped.
                    if (ExtFunction.IsEmpty(userName))
                    {
                        userName = System.Console.ReadLine();
                    }
                    // Entering x ends the loop with isLogin still false, so the running loop and the
                    // relaunch are both skipped.
                    if (userName == "x")
                    {
                        break;
                    }
                    System.Console.WriteLine("please enter your nat123 password(enter x to exit):");
                    if (ExtFunction.IsEmpty(passWord))
                    {
                        passWord = System.Console.ReadLine();
                    }
                    if (passWord == "x")
                    {
                        break;
                    }
                    // The login is attempted only with both values non-empty; btnDl_Click's result
                    // alone decides whether the loop ends.
                    if (!ExtFunction.IsEmpty(userName) && !ExtFunction.IsEmpty(passWord))
                    {
                        loginActivity.OnCreate(userName, passWord);
                        isLogin = loginActivity.btnDl_Click();
                    }
                    else
                    {
                        System.Console.WriteLine("input error! username and password cannot be empty!");
                    }
                    if (!isLogin)
                    {
                        versionName = string.Format("nat123linux{0}", AppInfo.VersionInfo.text);
                        System.Console.WriteLine("press any key to Continue...");
                        System.Console.ReadKey();
                        System.Console.Clear();
                        System.Console.WriteLine("**********nat123 for linux***************");
                        System.Console.WriteLine("Thank you for using " + versionName);
                        // Clearing both values means every retry after a failure reads fresh input
                        // from the console, ignoring the arguments.
                        userName = "";
                        passWord = "";
                    }
                }
                input = "";
                // Reached only after a successful login; a failed or cancelled login leaves input
                // empty, so Main ends without the status screen or a relaunch.
                if (isLogin)
                {
                    while (true)
                    {
                        try
                        {
                            System.Console.Clear();
                            System.Console.WriteLine("**********nat123 for linux***************");
                            System.Console.WriteLine("**********Thank you for using nat123");
                            System.Console.WriteLine(DateTime.Now.ToString() + ":" + versionName + " service is running...");
                            System.Console.WriteLine("welcome for " + userName + "!");
                            System.Console.WriteLine("remote manage nat or dns please visit http://www.tunnel-portal.example/");
                            System.Console.WriteLine("enter x to exit, Press Ctrl+a d(Hold Ctrl, in turn according to the A, D) to hide nat123 to backgroup");
                            // Lowercasing lets X and H work too; if standard input has ended,
                            // ReadLine returns null, ToLower throws, and the catch below logs it
                            // and waits a minute before redrawing.
                            input = System.Console.ReadLine().ToLower();
                            if (input == "x")
                            {
                                break;
                            }
                            // h leaves the loop with input set to h, which triggers the background
                            // relaunch further down.
                            if (input == "h")
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Loger.e("while出错", ex);
                            System.Console.WriteLine("运行出错" + ExtFunction.ToStringTry(ex.Message) + ExtFunction.ToStringTry(ex.StackTrace));
                            // After an error the loop pauses for sixty seconds, then continues and
                            // redraws the screen.
                            System.Threading.Thread.Sleep(60000);
                        }
                        // One-second pause between redraws when no input ended the loop.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                if (input == "h")
                {
                    // A first argument that is empty, at most 4 characters long or a single word (a
                    // mode such as service or autologin, not a command) is replaced by the default
                    // relaunch command in autologin mode.
                    if (ExtFunction.IsEmpty(command) || !(command.Length > 4) || command.IndexOf(' ') < 0)
                    {
                        command = "mono nat123linux.sh autologin";
                    }
                    // Trimming runs before the username is appended, so only the ends of the
                    // command itself lose that character, never the quoted username.
                    command = command.Trim(System.Convert.ToChar(34));
                    // Appends the username as the second argument; the relaunched process takes the
                    // password of the stored login, so it is not shown on a command line.
                    command += string.Format(" {0}", QuoteShellArgument(userName));
                    // Main returns once the shell it started has exited.
                    RunShellCommand(command);
                }
            }
            catch (Exception ex)
            {
                // Catches any exception from the whole startup sequence; it is logged and printed,
                // and Main then returns normally.
                Loger.e("main启动出错", ex);
                System.Console.WriteLine("启动出错" + ExtFunction.ToStringTry(ex.Message) + ExtFunction.ToStringTry(ex.StackTrace));
            }
        }

        /// <summary>
        /// Reads the saved login value, decodes it and splits it on commas, treating the first
        /// field as the user and the second as the password. For example, decoded "u1,p1" gives
        /// "p1" for user "u1" and an empty string for "u2". A value with no comma also gives an
        /// empty string.
        /// </summary>
        private static string StoredPassword(string user)
        {
            string[] info = UitilityFrameX.IO.Encoder.Instance.Decode(ExtFunction.RealFileKeyValue("encodeInfo", ".ec")).Split(',');
            return info.Length > 1 && info[0] == user ? info[1] : "";
        }

        /// <summary>
        /// Wraps the value in single quotes so sh takes it as one literal word. Each embedded
        /// single quote is replaced by a sequence that closes the quote, adds an escaped quote and
        /// reopens it. For example, a'b becomes 'a'\''b', and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Starts sh with only standard input redirected, writes the command and then exit as two
        /// lines, and waits for the shell to end. Output and errors are not redirected, so they go
        /// to this console. Any exception is logged and not rethrown, so a failed relaunch goes
        /// unseen by Main.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RunShellCommand(string command)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "sh";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.RedirectStandardError = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("exit");
                // Waits for the shell only, not for a program it started in the background, which
                // keeps the console's output and not a pipe of this process.
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                Loger.e("RunSh出错", ex);
            }
        }
    }
}
