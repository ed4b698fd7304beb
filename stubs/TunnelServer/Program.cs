// Stand-in for the remote tunnel server (not the real server): starts it with the config file
// given as the first argument (default tunnelserver.conf beside the program).
using System;
using System.IO;
using System.Threading;

namespace TunnelServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "tunnelserver.conf");
            StandInServer server = new StandInServer(StandInConfig.Load(path));
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
