/*
 * Runs Windows shell commands by starting cmd.exe with redirected standard streams and no window.
 * CallExe feeds one command to an interactive shell and discards its output, while RunCommand runs
 * one command with /c and returns what it printed to standard output.
 */
using System;
using System.Diagnostics;

namespace UitilityFrameX.IO
{
    /// <summary>
    /// 用代码调用程序
    /// </summary>
    public class DosHelper
    {
        public static DosHelper Instance = ST<DosHelper>.Obj;

        /// <summary>
        /// 通过cmd执行命令
        /// </summary>
        public void CallExe(string argm)
        {
            Loger.InstanceApp.WriteDebugLog("开始执行dos命令"+argm);
            Process p = new Process();

            //设置要启动的应用程序      
            p.StartInfo.FileName = "cmd.exe";
            //是否使用操作系统shell启动      
            p.StartInfo.UseShellExecute = false;
            //接受来自调用程序的输入信息    
            p.StartInfo.RedirectStandardInput = true;
            //输出信息    
            p.StartInfo.RedirectStandardOutput = true;
            //输出错误    
            p.StartInfo.RedirectStandardError = true;
            //不显示程序窗口  
            p.StartInfo.CreateNoWindow = true;
            //启动程序     
            p.Start();


            //向cmd窗口发送输入信息        
            p.StandardInput.WriteLine(argm  );
            // Without exit the shell keeps waiting for more input, and the ReadToEnd below would
            // not return.
            p.StandardInput.WriteLine("exit");
            //获取输出信息      
            p.StandardOutput.ReadToEnd();
            //等待程序执行完退出进程      
            p.Close();


        }

        /// <summary>  
        /// 执行dos命令并返回输出结果
        /// </summary>  
        public string RunCommand(string command)
        {

            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            // /c makes cmd run the command and then terminate, which ends the output stream; e.g.
            // RunCommand("echo hi") returns hi followed by a line break.
            p.StartInfo.Arguments = "/c " + command;
            p.StartInfo.UseShellExecute = false;//是否使用操作系统shell启动  
            p.StartInfo.RedirectStandardInput = true;//接受来自调用程序的输入信息  
            p.StartInfo.RedirectStandardOutput = true;//输出信息  
            p.StartInfo.RedirectStandardError = true;//输出错误  
            p.StartInfo.CreateNoWindow = true;//不显示程序窗口  
            p.Start();//启动程序  
            // Only standard output is captured; anything written to standard error is not part of
            // the result.
            string strResults = p.StandardOutput.ReadToEnd();//从输出流取得命令执行结果  
            try
            {
                p.Close();
            }
            catch (Exception ex)
            {
                // A failure to close is logged and the collected output is still returned.
                Loger.e("关闭dos出错",ex);
            }
            return (strResults);
        }  
    }
}
