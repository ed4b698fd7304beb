/*
 * Keeps visitor entries in two maps, starts a Nat123VisitorServer for each entry added, and
 * persists the first map to visitor.config in the startup directory. The first map holds the
 * entries callers add; the second holds LAN copies that AddItem derives from entries with
 * isCanLanVisit set, and it is neither saved nor loaded. The maps are read and changed under
 * lockObj, while server start, stop and file writes happen outside it. Init loads the file once,
 * and GetAll runs OnInit and Init before returning a list of the first map's entries.
 */
using Melmeza.UitilityFrame.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UitilityFrameX;
using NetComm.PureTcp;

namespace NetComm.Nat123Visitor
{
    public class Nat123VisitorConfig
    {
        public Dictionary<string, Nat123VisitorEty> dicSitePort2Nat123VisitorConfigList = new Dictionary<string, Nat123VisitorEty>();

        public Dictionary<string, Nat123VisitorEty> dicSitePort2Nat123VisitorConfigList2 = new Dictionary<string, Nat123VisitorEty>();


        public object  lockObj = new object();


        /// <summary>
        /// Puts ety into the first map when isAdd is true and into the second otherwise, replacing
        /// any entry under the same key. Either way the entry gets a server bound to it, queued on
        /// ProccessWorkQueue to start, and the first map is saved. A LAN-enabled entry added with
        /// isAdd true leads to one recursive call with isAdd false; the copy has isCanLanVisit
        /// false, so the recursion stops there.
        /// </summary>
        public void AddItem(String sitePort, Nat123VisitorEty ety, bool isAdd = true)
        {

            lock (lockObj)
            {
                if (isAdd)
                {

                    if (!dicSitePort2Nat123VisitorConfigList.ContainsKey(sitePort))
                    {
                        dicSitePort2Nat123VisitorConfigList.Add(sitePort, ety);
                    }
                    else
                    {
                        dicSitePort2Nat123VisitorConfigList[sitePort] = ety;
                    }
                }
                else
                {
                    if (!dicSitePort2Nat123VisitorConfigList2.ContainsKey(sitePort))
                    {
                        dicSitePort2Nat123VisitorConfigList2.Add(sitePort, ety);
                    }
                    else
                    {
                        dicSitePort2Nat123VisitorConfigList2[sitePort] = ety;
                    }
                }
            }
            if (ety.visitServer == null) ety.visitServer = new Nat123VisitorServer();
            ety.visitServer.visitorEty = ety;

            ST<ProccessWorkQueue>.Obj.Enque(ety.visitServer.Start,"全端口启动线程", 0, true);
                 
            SaveToFile();

            // The copy reuses the LAN entry already stored under sitePort if there is one, else a
            // fresh entity, and takes its fields from ety; realIP ends up as lanIp, so lanIp has
            // to be set before LAN-enabled entries are added.
            if (isAdd && ety.isCanLanVisit)//内网模式
            {

                Nat123VisitorEty nat123VisitorEty = new Nat123VisitorEty();
                if (!dicSitePort2Nat123VisitorConfigList2.ContainsKey(sitePort))
                {
                  
                }
                else
                {
                    nat123VisitorEty = dicSitePort2Nat123VisitorConfigList2[sitePort];
                }

                nat123VisitorEty.natIP = ety.natIP;
                nat123VisitorEty.port = ety.port;
                nat123VisitorEty.realIP = ety.realIP;
                // This overwrites the realIP copied just above with lanIp.
                nat123VisitorEty.realIP = lanIp;
                nat123VisitorEty.port = ety.port.ToString();
                nat123VisitorEty.site = ety.site;
                // For site "s" and port "8080" this gives "s:8080"; the recursive call files the
                // copy under this key, not under the sitePort argument.
                nat123VisitorEty.sitePort = ety.site + ":" + ety.port;
                nat123VisitorEty.cnameServer = ety.cnameServer;
                nat123VisitorEty.cnameServerPort = ety.cnameServerPort;
                nat123VisitorEty.inIp = ety.inIp;
                nat123VisitorEty.uid = ety.uid;
                nat123VisitorEty.isCanLanVisit = false;
               
                if (ety.visitServer == null) ety.visitServer = new Nat123VisitorServer();
                // The copy's server takes ety's SetHeadMsgText only when one is set.
                if (ety.visitServer.SetHeadMsgText != null)
                {
                    nat123VisitorEty.visitServer.SetHeadMsgText = ety.visitServer.SetHeadMsgText;
                }

                AddItem(nat123VisitorEty.sitePort, nat123VisitorEty, false);
            }


          
        }


        public bool hasLoad = false;
        /// <summary>
        /// hasLoad is set even when LoadFromFile fails, so Init never tries the file a second time.
        /// </summary>
        public void Init()
        {
            if (!hasLoad) LoadFromFile();
            hasLoad = true;
        }

        public String lanIp = "";
        /// <summary>
        /// OnInit runs on every call, before the one-time load; the list is built under lockObj, so
        /// later adds and removals do not change it.
        /// </summary>
        public List<Nat123VisitorEty> GetAll()
        {
            if (OnInit != null)
            {
                OnInit();
            }
            Init();
            lock (lockObj)
            {
                return dicSitePort2Nat123VisitorConfigList.Values.ToList();
            }

        }

        /// <summary>
        /// Entries leave the maps under lockObj and their servers are stopped afterwards outside
        /// it. A key that is not present stops nothing but still rewrites the file, and a failed
        /// stop is logged without preventing the save.
        /// </summary>
        public void RemoveItem(String sitePort)
        {


            Nat123VisitorEty nat123VisitorEty = null;
            Nat123VisitorEty lanEty = null;
            lock (lockObj)
            {
                if (dicSitePort2Nat123VisitorConfigList.ContainsKey(sitePort))
                {
                    nat123VisitorEty = dicSitePort2Nat123VisitorConfigList[sitePort];
                    dicSitePort2Nat123VisitorConfigList.Remove(sitePort);
                    // The LAN copy that AddItem made under the same key goes with its entry.
                    if (nat123VisitorEty.isCanLanVisit && dicSitePort2Nat123VisitorConfigList2.TryGetValue(sitePort, out lanEty))
                    {
                        dicSitePort2Nat123VisitorConfigList2.Remove(sitePort);
                    }
                }
            }
            try
            {

                if (nat123VisitorEty != null)
                {
                    nat123VisitorEty.visitServer.Stop();
                }
                if (lanEty != null)
                {
                    lanEty.visitServer.Stop();
                }
            }
            catch (Exception e)
            {
                Loger.e("RemoveItem释放端口出错", e);
            }
            SaveToFile();
        }
        /// <summary>
        /// A missing or unreadable file returns false and leaves the map as it was; content that
        /// deserializes to another type also leaves the map unchanged but returns true.
        /// </summary>
        public bool LoadFromFile()
        {
            try
            {
                string strPath = Path.Combine(UitilityFrameX.Common.StartUpPath, "visitor.config");
                byte[] data = File.ReadAllBytes(strPath);
                Dictionary<string, Nat123VisitorEty> loadedItems = Melmeza.UitilityFrame.Tools.ByteSerial.ByteArrayToObject(data) as Dictionary<string, Nat123VisitorEty>;
                if (loadedItems != null)
                {
                    dicSitePort2Nat123VisitorConfigList = loadedItems;
                }
                return true;
            }
            catch (Exception e)
            {
                Loger.e("保存visitor文件出错", e);
                return false;
            }
        }


        public bool SaveToFile()
        {
            // Serializes under lockObj, so AddItem or RemoveItem on another thread cannot change the
            // map meanwhile.
            byte[] data;
            lock (lockObj)
            {
                data = Melmeza.UitilityFrame.Tools.ByteSerial.ObjectToByteArray(dicSitePort2Nat123VisitorConfigList);
            }
            // Only the first map reaches the file; the LAN copies in the second map are not
            // stored.
            try
            {
                string strPath = Path.Combine(UitilityFrameX.Common.StartUpPath, "visitor.config");
                File.WriteAllBytes(strPath, data);
                return true;
            }
            catch (Exception e)
            {
                Loger.e("保存visitor文件出错", e);
                return false;
            }

        }



        /// <summary>
        /// Called at the start of every GetAll, before the file is loaded.
        /// </summary>
        public Action OnInit;
    }
}
