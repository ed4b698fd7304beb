/*
 * Points the log at Common.StartUpPath, calls KeyValueDal.CheckDir(true), logs the version and
 * starts the control channel's connect thread. Any failure is logged, not thrown.
 */
using System;
using NetComm;
using UitilityFrameX;
using UitilityFrameX.Config;

namespace nat123client
{
    /// <summary>
    /// 程序初始化：配置目录、日志，并连接控制通道
    /// </summary>
    public class MainActivity
    {
        public void OnCreate()
        {
            try
            {
                Loger.LogPath = Common.StartUpPath;
                KeyValueDal.CheckDir(true);
                Loger.i("程序启动" + AppInfo.VersionInfo.text);
                ST<ClientConnector>.Obj.StartAsyn();
            }
            catch (Exception ex)
            {
                Loger.e("初始化出错", ex);
            }
        }
    }
}
