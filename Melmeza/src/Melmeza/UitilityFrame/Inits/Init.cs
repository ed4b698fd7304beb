/*
 * Supplies the database connection string, loaded lazily from a file. Whenever the stored value is
 * null or empty, the getter reads con.ini from Common.StartUpPath, falling back to con.ini at the
 * C drive root. The setter replaces the value directly.
 */
using UitilityFrameX;
using System.IO;

namespace Melmeza.UitilityFrame.Inits
{
    public static class Init
    { 
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        static string connectString;
        /// <summary>
        /// If neither file exists, or the file is empty, the value stays empty and every read
        /// checks the files again.
        /// </summary>
        public static string ConnectString { get { if (string.IsNullOrEmpty(connectString)) initConnectString(); return connectString; } set { connectString = value; } }
      
        private static void initConnectString()
        {
            var initPath = Path.Combine(Common.StartUpPath,"con.ini");
            var initPathC = Path.Combine(@"c:\","con.ini");
            // The whole file text is used as is, including any trailing newline.
            if (File.Exists(initPath)) ConnectString = File.ReadAllText(initPath);
            else if (File.Exists(initPathC)) ConnectString = File.ReadAllText(initPathC);
        }
    }
}
