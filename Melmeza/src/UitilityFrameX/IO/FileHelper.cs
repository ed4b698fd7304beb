using System;

namespace UitilityFrameX.IO
{
    /// <summary>
    /// 文件操作函数
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// 实例化本对象
        /// </summary>
        public static FileHelper Instance = ST<FileHelper>.Obj;
    }
}
