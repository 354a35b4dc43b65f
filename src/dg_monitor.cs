using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using GrassValley.Mseries.AppServerLog;

namespace CatchServerObj
{
    /// <summary>
    /// Send HTTP request to monitored DG system, and check if it is alive.
    /// Each type of DG (SD, 720p, & 1080i) is handled by a sub monitor.
    /// </summary>
    class DGMonitor: BaseMonitor
    {
        private CatchServerObj m_monitorMgr;
        private HttpWebRequest m_webRequest;
        private bool m_serverAlive;
        private Thread m_pingThread;
        private string m_httpAddress;
        private DGSubMonitor[] m_subMonitors = new DGSubMonitor[3];
        private IAppServerLog m_log;

        /// <summary>
        /// Builds one sub monitor per format and starts a background ping thread, so the
        /// constructor returns while monitoring continues. Each sub monitor fetches its inventory
        /// synchronously while it is being built, so an unreachable server makes this constructor
        /// throw.
        /// </summary>
        public DGMonitor(CatchServerObj monitorMgr, string address)
        {
            m_monitorMgr = monitorMgr;
            m_address = address;
            m_serverAlive = true;
            m_log = monitorMgr.GetLog();

            if (!address.ToLower().StartsWith("http://"))
            {
                m_httpAddress = "http://" + address;
            }
            else
            {
                m_httpAddress = address;
            }

            m_subMonitors[0] = new DGSubMonitor(this, address, Utils.COMP_TYPE_SD);
            m_subMonitors[1] = new DGSubMonitor(this, address, Utils.COMP_TYPE_720p);
            m_subMonitors[2] = new DGSubMonitor(this, address, Utils.COMP_TYPE_1080i);

            m_pingThread = new Thread(new ThreadStart(PingThreadProc));
            m_pingThread.IsBackground = true;
            m_pingThread.Start();
        }

        /// <summary>
        /// Returns false and logs instead of throwing, so the ping loop can count misses. A GET can
        /// block for up to the 120 second timeout.
        /// </summary>
        public override bool IsAlive()
        {
            try
            {
                m_webRequest = (HttpWebRequest)WebRequest.Create(m_httpAddress);
                m_webRequest.Proxy = WebRequest.GetSystemWebProxy();
                m_webRequest.Credentials = CredentialCache.DefaultCredentials;
                m_webRequest.Timeout = 120000;

                // this fixes conflict between IIS and WebDAV in MVX
                m_webRequest.Headers.Set("Pragma", "no-cache");

                m_webRequest.Method = "GET";
                m_webRequest.KeepAlive = true;
                HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                m_log.LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to ping the DG system at {0}. Ex: {1}", m_address, ex.Message));
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Wraps the three inventories in one root element in SD, 720p, 1080i order. A sub monitor
        /// that finds no inventory element adds nothing, and a failing one throws out of this
        /// method.
        /// </summary>
        public override void EnumerateAssets(out string assetsXml)
        {
            string assetsXml_SD = "", assetsXml_720p = "", assetsXml_1080i = "";
            m_subMonitors[0].EnumerateAssets(out assetsXml_SD);
            m_subMonitors[1].EnumerateAssets(out assetsXml_720p);
            m_subMonitors[2].EnumerateAssets(out assetsXml_1080i);

            assetsXml = "<totalinventory>" + assetsXml_SD + assetsXml_720p + assetsXml_1080i + "</totalinventory>";
        }

        /// <summary>
        /// Searches SD, then 720p, then 1080i, and stops at the first non-empty answer. If none
        /// match, assetXml stays empty.
        /// </summary>
        public override void GetAssetXml(string isci, out string assetXml)
        {
            assetXml = "";
            for (int i = 0; i < 3; i++)
            {
                m_subMonitors[i].GetAssetXml(isci, out assetXml);
                if (assetXml.Length > 0)
                {
                    break;
                }
            }
        }

        public override string GetAddress()
        {
            return m_address;
        }

        public override string GetSysType()
        {
            return Utils.DG_SYSTEM;
        }

        /// <summary>
        /// Get the AppServer log
        /// </summary>
        public IAppServerLog GetLog()
        {
            return m_log;
        }

        /// <summary>
        /// Checks the server every 5 minutes (300000 ms). The server is taken off the list only
        /// after 3 misses in a row, which is about 15 minutes. A single success resets the count
        /// and puts the server back on the list if it had dropped off.
        /// </summary>
        private void PingThreadProc()
        {
            int missCount = 0;
            do
            {
                Thread.Sleep(300000);
                try
                {
                    if (IsAlive())
                    {
                        // if we have not listed the server after it comes back up, add it to the list
                        if (!m_serverAlive)
                        {
                            m_monitorMgr.AddServerToList(m_address, string.Empty);
                            m_serverAlive = true;
                        }

                        for (int i = 0; i < 3; i++)
                        {
                            m_subMonitors[i].SetAlive(true);
                        }
                        missCount = 0;
                    }
                    else
                    {
                        // This clears m_serverAlive on the first miss, so a recovery before the
                        // third miss still calls AddServerToList.
                        m_serverAlive = false;
                        missCount++;

                        // we will give it one more chance to play safe
                        if (missCount == 3)
                        {
                            m_monitorMgr.RemoveServerFromList(m_address);
                            // The counter is reset so that the server is removed again after every
                            // further run of 3 misses.
                            missCount = 0;
                            for (int i = 0; i < 3; i++)
                            {
                                m_subMonitors[i].SetAlive(false);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    m_log.LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to ping the monitored DG system at {0}. Ex: {1}", m_address, ex.Message));
                }
            }
            while (true);
        }
    }

    /// <summary>
    /// Detemine if a new asset comes between polling.
    /// Each type of DG (SD, 720p, & 1080i) as a monitor.
    /// </summary>
    internal class DGSubMonitor
    {
        private DGMonitor m_monitor;
        private HttpWebRequest m_webRequest;
        private DateTime m_lastArrivalTime;
        private string m_address;
        private string m_baseAddress;
        private Thread m_monitorThread;
        private bool m_bAlive;
        private IAppServerLog m_log;

        /// <summary>
        /// assetType must be one of the three COMP_TYPE values, or an ArgumentException is thrown.
        /// The sub monitor starts out alive, and its monitoring thread starts in Initialize.
        /// </summary>
        public DGSubMonitor(DGMonitor monitor, string address, string assetType)
        {
            m_monitor = monitor;
            m_bAlive = true;
            m_log = monitor.GetLog();

            if (!address.ToLower().StartsWith("http://"))
            {
                m_baseAddress = "http://" + address;
            }
            else
            {
                m_baseAddress = address;
            }

            if (assetType.Equals(Utils.COMP_TYPE_SD))
            {
                m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse?filter_attrib=8&sortby=0";
            }
            else if (assetType.Equals(Utils.COMP_TYPE_720p))
            {
                m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse-hd720p?filter_attrib=8&sortby=0";
            }
            else if (assetType.Equals(Utils.COMP_TYPE_1080i))
            {
                m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse-hd1080i?filter_attrib=8&sortby=0";
            }
            else
            {
                throw (new ArgumentException("Unknow compression type " + assetType + "."));
            }

            Initialize();
        }

        /// <summary>
        /// Load all the assets and find the last added asset. Start monitoring thread
        /// </summary>
        private void Initialize()
        {
            string inventoryXml;

            lock (this)
            {
                m_webRequest = (HttpWebRequest)WebRequest.Create(m_address);
                m_webRequest.Proxy = WebRequest.GetSystemWebProxy();
                m_webRequest.Credentials = CredentialCache.DefaultCredentials;
                m_webRequest.Timeout = 120000;
                // this fixes a bug in MAVX for 3.12 & 4.01 
                m_webRequest.Headers.Set("Pragma", "no-cache");
                m_webRequest.Method = "GET";
                m_webRequest.KeepAlive = true;
                HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.ASCII);
                inventoryXml = sr.ReadToEnd();
                sr.Close();
                response.Close();
            }

            int startTopIndex = inventoryXml.IndexOf("<spot>");
            int lastTopIndex = inventoryXml.IndexOf("</spot>");
            // The tests use "> 0", so a spot at index 0 counts as no spot. That cannot happen when
            // the document starts with other markup.
            if (startTopIndex > 0 && lastTopIndex > 0)
            {
                string topSpot = inventoryXml.Substring(startTopIndex, lastTopIndex - startTopIndex + 7);

                m_lastArrivalTime = DateTime.Parse(GetAttribute(topSpot, Utils.ARRIVAL_TIME_TAG));
            }
            else
            {
                // there is no asset on DG, set the arrival time to some invalid time
                m_lastArrivalTime = DateTime.Parse("01/01/1900 00:00:00");
            }

            m_monitorThread = new Thread(new ThreadStart(DgMonitorProc));
            m_monitorThread.IsBackground = true;
            m_monitorThread.Start();
        }

        /// <summary>
        /// Enumerate all the assets on the DG system
        /// </summary>
        /// <param name="assetsXml"></param>
        public void EnumerateAssets(out string assetsXml)
        {
            try
            {
                assetsXml = GetSpotsXml();

                // remove the time tag and the remaning tags
                int startIndex = assetsXml.IndexOf("<inventory>");
                int endIndex = assetsXml.LastIndexOf("</inventory>");
                if (startIndex > 0 && endIndex > 0)
                {
                    assetsXml = assetsXml.Substring(startIndex, endIndex - startIndex + 12);
                }
                else
                {
                    assetsXml = "";
                }
            }
            catch (Exception ex)
            {
                m_log.LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to enumerate assets on catch server {0}. Ex: {1}", m_address, ex.Message));
                throw (ex);
            }
        }

        /// <summary>
        /// Get the asset for the specified ISCI
        /// </summary>
        /// <param name="isci"></param>
        /// <param name="assetXml"></param>
        public void GetAssetXml(string isci, out string assetXml)
        {
            lock (this)
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(
                    m_address.Substring(0, m_address.IndexOf("?")) + "?filter_attrib=9&isci=" + isci);
                webRequest.Proxy = WebRequest.GetSystemWebProxy();
                webRequest.Credentials = CredentialCache.DefaultCredentials;

                // this fixes a bug in MAVX for 3.12 & 4.01
                webRequest.Headers.Set("Pragma", "no-cache");
                webRequest.Timeout = 120000;
                webRequest.KeepAlive = false;
                webRequest.Method = "GET";
                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();

                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.ASCII);
                assetXml = sr.ReadToEnd();
                sr.Close();
                response.Close();

                // if we cannot find the asset with the routing code, assetXml will not contain "<spot>" tag.
                // in this case, we'll return empty string
                if (assetXml.IndexOf("<spot>") <= 0)
                {
                    assetXml = "";
                }
            }
        }

        /// <summary>
        /// Called by the DG monitor. Set the alive flag for the subclasses
        /// </summary>
        public void SetAlive(bool bAlive)
        {
            m_bAlive = bAlive;
        }


        /// <summary>
        /// New asset monitor thread. It tracks the arrival time of the newest asset.
        /// NOTE: ASSUMING A NEW ASSET WILL FOLLOW THE PREVIOUS ARRIVED ASSET. This
        /// assumptions may cause catch server to skip some new assets if
        /// 1. it is a preview or low-res clip, or
        /// 2. the assumption is NOT correct.
        /// </summary>
        public void DgMonitorProc()
        {
            do
            {
                if (!m_bAlive)
                {
                    Thread.Sleep(150000);
                    continue;
                }

                try
                {
                    string spotsXml = GetSpotsXml();

                    if (spotsXml.Length <= 0)
                    {
                        Thread.Sleep(150000);
                        continue;
                    }

                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(spotsXml));
                    while (!xmlReader.EOF)
                    {
                        XmlNodeType nType = xmlReader.NodeType;

                        // ReadOuterXml already moves the reader to the node after the spot.
                        if (nType == XmlNodeType.Element && xmlReader.Name.Equals("spot"))
                        {
                            CheckSpot(xmlReader.ReadOuterXml());
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }

                    xmlReader.Close();

                }
                catch (Exception ex)
                {
                    m_log.LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to get new assets on the DG system at {0}. Ex: {1}", m_address, ex.Message));
                }

                Thread.Sleep(15000);
            }
            while (true);
        }

        /// <summary>
        /// Monitor the asset arrival time to determine if a new asset arrives
        /// </summary>
        private void CheckSpot(string spotXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(spotXml);
            DateTime arrivalTime = DateTime.Parse(doc.SelectSingleNode("descendant::" + Utils.ARRIVAL_TIME_TAG).InnerText);
            if (DateTime.Compare(arrivalTime, m_lastArrivalTime) <= 0)
            {
                return;
            }

            m_lastArrivalTime = arrivalTime;
        }

        private string GetSpotsXml()
        {
            string inventoryXml;

            // The lock serializes requests on the shared m_webRequest field between the monitor
            // thread and callers of EnumerateAssets and GetAssetXml.
            lock (this)
            {
                m_webRequest = (HttpWebRequest)WebRequest.Create(m_address);
                m_webRequest.Proxy = WebRequest.GetSystemWebProxy();
                m_webRequest.Credentials = CredentialCache.DefaultCredentials;
                m_webRequest.Timeout = 120000;
                // this fixes a bug in MAVX for 3.12 & 4.01
                m_webRequest.Headers.Set("Pragma", "no-cache");
                m_webRequest.Method = "GET";
                m_webRequest.KeepAlive = true;
                HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.ASCII);
                inventoryXml = sr.ReadToEnd();
                sr.Close();
                response.Close();
            }

            return (inventoryXml);
        }

        /// <summary>
        /// Returns the text of the first descendant element with that name. A missing element
        /// throws NullReferenceException.
        /// </summary>
        private string GetAttribute(string spot, string attrName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(spot);
            return (xmlDoc.SelectSingleNode(".//" + attrName).InnerText);
        }

    }
}
