// Stand-in for the remote tunnel server (not the real server): its small config of users and
// mappings, one item a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TunnelServer
{
    public class Mapping
    {
        public string user;
        public string name;
        public string localIp;
        public int localPort;
        /// <summary>Public port from the config; 0 takes a free port.</summary>
        public int publicPort;
        /// <summary>Port the public listener really got.</summary>
        public int boundPort;
        public string kind = "tcp";
        /// <summary>Client-NAT mapping: the targets besides the main one, "ip:port" each.</summary>
        public List<string> otherTargets = new List<string>();
    }

    public class StandInConfig
    {
        public int controlPort = 14100;
        public int tunnelPort = 14000;
        /// <summary>The tunnel links also on this port, the port-80 way in; 0 is off.</summary>
        public int port80 = 0;
        /// <summary>The visitor relay port (a visitor entry's cnameServerPort); -1 is off.</summary>
        public int relayPort = -1;
        /// <summary>The p2p rendezvous UDP port (the client's p2p.&lt;webSite&gt; port 54); 0 is off.</summary>
        public int p2pPort = 0;
        public string natWebCount = "0";
        public string daCount = "0";
        public Dictionary<string, string> users = new Dictionary<string, string>();
        public List<Mapping> mappings = new List<Mapping>();

        public static StandInConfig Load(string path)
        {
            StandInConfig config = new StandInConfig();
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] f = raw.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                {
                    continue;
                }
                switch (f[0])
                {
                    case "controlPort": config.controlPort = int.Parse(f[1]); break;
                    case "tunnelPort": config.tunnelPort = int.Parse(f[1]); break;
                    case "port80": config.port80 = int.Parse(f[1]); break;
                    case "relayPort": config.relayPort = int.Parse(f[1]); break;
                    case "p2pPort": config.p2pPort = int.Parse(f[1]); break;
                    case "natWebCount": config.natWebCount = f[1]; break;
                    case "daCount": config.daCount = f[1]; break;
                    case "user": config.users[f[1]] = f[2]; break;
                    case "map":
                        string[] target = f[3].Split(':');
                        config.mappings.Add(new Mapping
                        {
                            user = f[1],
                            name = f[2],
                            localIp = target[0],
                            localPort = int.Parse(target[1]),
                            publicPort = int.Parse(f[4]),
                            kind = f.Length > 5 ? f[5] : "tcp",
                            otherTargets = f.Length > 6 ? f[6].Split(',').ToList() : new List<string>()
                        });
                        break;
                    default: throw new FormatException("unknown config line: " + raw);
                }
            }
            return config;
        }
    }
}
