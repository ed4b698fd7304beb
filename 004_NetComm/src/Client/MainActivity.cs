using System;
using System.IO;
using NetComm;
using UitilityFrameX;
using UitilityFrameX.Config;

namespace nat123client
{
    /// <summary>
    /// 程序初始化：目录、日志，并连接控制通道
    /// </summary>
    public class MainActivity
    {
        public void OnCreate()
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(Common.StartUpPath, "ConfigFileValue"));
                Directory.CreateDirectory(Path.Combine(Common.StartUpPath, "OutPut"));
                Loger.LogPath = Common.StartUpPath;
                KeyValueDal.CheckDir(true);
                Loger.i("程序启动" + AppInfo.VersionInfo.t);
                ST<ClientConnector>.Obj.StartAsyn();
            }
            catch (Exception ex)
            {
                Loger.e("初始化出错", ex);
            }
        }
    }
}
