/*
 * Program directory that can be reassigned, starting as AppContext.BaseDirectory; MainActivity
 * points the log path at it.
 */
using System;

namespace UitilityFrameX
{
    public class Common
    {
        /// <summary>
        /// 程序所在目录（可设置）
        /// </summary>
        public static string StartUpPath = AppContext.BaseDirectory;
    }
}
