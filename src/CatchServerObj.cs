/*
 * Runs the catch server ingest service. The constructor checks the license, gets the logger, media
 * manager and transfer queue, reads the bin names and capacity from the XML configuration file,
 * and makes sure both bins exist. It then builds a monitor and an engine for each configured
 * system. Two background threads keep running afterwards: one trims the catch server bin when it
 * holds more clips than the capacity, and one rereads the configuration every ten seconds to add
 * or drop systems. Engines call back into this object to enumerate assets, queue transfers and
 * look up clips. m_serverMap, m_serverInfo and m_engines are shared with those threads, and
 * several methods lock them before using them.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Threading;

using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.MediaMgr;

namespace CatchServerObj
{
    /// <summary>
    /// Utility for common functionality
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Compared with the text of the last child of each System element to choose the monitor
        /// and engine classes. Any other text gets no monitor, and CreateEngine logs an
        /// unknown-type warning for it.
        /// </summary>
        public static string DG_SYSTEM = "DG System";
        public static string VYVX_SYSTEM = "Vyvx System";

        /// <summary>
        /// Read once by GetConfiguration for the bin settings, and by GetServerInfo and on every
        /// pass of UpdateFromCnfgFileProc for the System list.
        /// </summary>
        public static string CNFG_FILE = @"C:\profile\config\CatchServerMonitorConfig.xml";
        public static string DEFAULT_BIN = "CatchServerBin";
        /// <summary>
        /// Used as the bin capacity when the Capacity element is missing or not an integer.
        /// CLIPS_TO_REMOVE is handed to the MovieHelper constructor.
        /// </summary>
        public static int DEFAULT_CAPACITY = 1000;
        public static int CLIPS_TO_REMOVE = 5;
        /// <summary>
        /// DGEngine checks a COMException's ErrorCode against this value to tell a full transfer
        /// queue from a real transfer failure. A full queue makes it wait five seconds and retry
        /// without counting a failure.
        /// </summary>
        public static uint EXCEED_QUEUE_CAPACITY_ERR = 0x80044F01;

        public static string ARRIVAL_TIME_TAG = "arrival_date_time";
        public static string ISCI_TAG = "isci";

        public static string COMP_TYPE_SD = "SD";
        public static string COMP_TYPE_720p = "720p";
        public static string COMP_TYPE_1080i = "1080i";
    }

    public class CatchServerObj
    {
        private IAppServerLog m_logger = null;
        private IXfrQueue m_iXfrQueue = null;
        private IMediaMgr m_iMediaMgr = null;

        private string m_catchServerBin = string.Empty;
        private string m_shallowCopyBin = string.Empty;
        private int m_capacity = 0;

        /// <summary>
        /// Maps each address to the type text read from the configuration. AddServerToList uses it
        /// to supply a type when none is passed.
        /// </summary>
        private Hashtable m_serverInfo;
        /// <summary>
        /// Maps each address to its monitor object. An address with a key here has a working
        /// monitor, and the config thread treats an address that has no matching entry as new.
        /// </summary>
        private Hashtable m_serverMap;
        /// <summary>
        /// Holds the running engines, locked on itself, and is searched by address to stop an
        /// engine or avoid creating a duplicate.
        /// </summary>
        private ArrayList m_engines = new ArrayList();
        private MovieHelper m_movieHelper = null;

        private Thread m_cnfgThread = null;
        private Thread m_catchServerBinMonitor;

        /// <summary>
        /// The order of steps matters. The logger comes first so later failures can be logged
        /// through it. The configuration must be read before the bins can be named, and the bins
        /// must exist before GetServerInfo starts engines that ingest into them. Each failing step
        /// goes through LogMessageAndThrowException, so construction stops with an exception.
        /// </summary>
        public CatchServerObj(IAppServer iappServer, IXfrQueue iXfrQueue)
        {
            m_serverMap = new Hashtable();

            // This runs before the logger exists, so this failure is thrown without being logged
            // anywhere.
            if (IsLicensed() == false)
            {
                throw new Exception("CatchServerEngine is not licensed");
            }

            // Set logging reference.
            SetAppServerLog(iappServer);

            //Set the media manager reference
            SetMediaManager(iappServer);

            // Set the transfer queue reference
            SetTransferQueue(iXfrQueue);

            try
            {
                GetConfiguration();
                
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("CatchServerEngine failed to start. GetConfiguration() exception. Ex:{0}", ex.Message));
            }

            try
            {
                m_movieHelper = new MovieHelper(Utils.CLIPS_TO_REMOVE, m_logger, m_iMediaMgr);
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("CatchServerEngine failed to start. Create MovieHelper exception. Ex:{0}", ex.Message));
            }
            
            try
            {
                if (!m_movieHelper.BinExist(m_catchServerBin))
                {
                    m_movieHelper.CreateBin(m_catchServerBin);
                }
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("CatchServerEngine failed to start. Failed to create CatchServer Bin. Ex:{0}", ex.Message));
            }

            try
            {
                if (!m_movieHelper.BinExist(m_shallowCopyBin))
                {
                    m_movieHelper.CreateBin(m_shallowCopyBin);
                }
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("CatchServerEngine failed to start. Failed to create Shallow Copy Bin. Ex:{0}", ex.Message));
            }

            // GetServerInfo fills this table and the worker threads use it, so it must be created
            // before that call.
            m_serverInfo = new Hashtable();

            try
            {
                GetServerInfo();
            }
            catch (Exception ex)
            {
                LogMessageAndThrowException(string.Format("Failed to get Catch Server Information. Ex: {0}", ex.Message));
            }

            // Start a thread to monitor the catch server bin
            m_catchServerBinMonitor = new Thread(new ThreadStart(catchServerBinMonitorProc));
            // The worker threads are background threads, so they do not keep the process alive,
            // and nothing else ever ends these loops.
            m_catchServerBinMonitor.IsBackground = true;
            m_catchServerBinMonitor.Start();

            LogMessage(EntryPtMsgType.eeMsg, "Catch Server Engine started successfully.");
        }

        private bool IsLicensed()
        {
            // Any nonzero return from LcFindLicense counts as licensed.
            Interop.LicenseServer.ILicenseHandler lsHandler = new Interop.LicenseServer.LicenseHandlerClass();
            uint lsRetVal = lsHandler.LcFindLicense("K2-DGService", 0);
            return lsRetVal > 0;
        }

        public void SetAppServerLog(IAppServer appServer)
        {
            // If CreateLog returns null, construction goes on, and LogMessage falls back to the
            // Windows event log. A null media manager, by contrast, ends construction.
            m_logger = appServer.CreateLog("CatchServerEngine");
            if (m_logger == null)
            {
                LogMessage(EntryPtMsgType.eeError, "CreateLog for hotbin failed. returned null");
            }
        }

        public void SetTransferQueue(IXfrQueue iXferQueue)
        {
            m_iXfrQueue = iXferQueue;
        }

        public void SetMediaManager(IAppServer appServer)
        {
            m_iMediaMgr = appServer.CreateMediaMgr("CatchServerService");
            if (m_iMediaMgr == null)
            {
                LogMessageAndThrowException("CreateMediaMgr for CatchServerService failed. returned null");
            }
        }

        /// <summary>
        /// Gets catch server information, and start monitors and engines for each catch server.
        /// </summary>
        public void GetServerInfo()
        {
            // Reads every System element in document order. If an address appears more than once,
            // the first entry wins. A failure to build a monitor is only logged, and an engine is
            // still created. The config-watch thread is started at the end so that its first
            // comparison sees the finished map.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Utils.CNFG_FILE);
                        
            XmlNodeList systemNodes = xmlDoc.SelectNodes(".//System");
            foreach (XmlNode node in systemNodes)
            {
                // For a System element whose first child holds host A and whose last child holds
                // "DG System", the address is A and a DGMonitor is built.
                string address = node.FirstChild.InnerText;
                string type = node.LastChild.InnerText;

                if (!m_serverInfo.ContainsKey(address))
                {
                    m_serverInfo.Add(address, type);

                    // If it is a DG system
                    if (type == Utils.DG_SYSTEM)
                    {
                        try
                        {
                            DGMonitor monitor = new DGMonitor(this, address);
                            m_serverMap.Add(address, monitor);
                            LogMessage(EntryPtMsgType.eeMsg, string.Format("Succeeded to create monitor object for DG system at {0}.", address));
                        }
                        catch (Exception ex)
                        {
                            LogMessage(EntryPtMsgType.eeError, string.Format("Failed to create monitor object for DG system at {0}. Ex: {1}", address, ex.Message));
                        }
                    }
                    // If it is a VYVX system
                    else if (type == Utils.VYVX_SYSTEM)
                    {
                        try
                        {
                            VyvxMonitor monitor = new VyvxMonitor();
                            m_serverMap.Add(address, monitor);
                            LogMessage(EntryPtMsgType.eeMsg, string.Format("Succeeded to create monitor object for Vyvx system at {0}.", address));
                        }
                        catch (Exception ex)
                        {
                            LogMessage(EntryPtMsgType.eeError, string.Format("Failed to create monitor object for Vyvx system at {0}. Ex: {1}", address, ex.Message));
                        }
                    }

                    // This runs even when no monitor was built. EnumerateAssets then finds no map
                    // entry for the address and hands that engine empty strings.
                    CreateEngine(address, type);
                }
            }

            m_cnfgThread = new Thread(new ThreadStart(UpdateFromCnfgFileProc));
            m_cnfgThread.IsBackground = true;
            m_cnfgThread.Start();
        }

        /// <summary>
        /// Creates an engine for each catch server, and start a pulling thread and an ingesting thread for each server.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="systemType"></param>
        private void CreateEngine(string address, string systemType)
        {
            try
            {
                // If it is a DG system
                if (systemType == Utils.DG_SYSTEM)
                {
                    // Initialize starts the engine's threads. If the constructor or Initialize
                    // throws, the engine is not added to the list and the error is logged.
                    DGEngine engine = new DGEngine(this, address);
                    engine.Initialize();
                    lock (m_engines)
                    {
                        m_engines.Add(engine);
                    }
                }
                // If it is a VYVX system
                else if (systemType == Utils.VYVX_SYSTEM)
                {
                    VyvxEngine engine = new VyvxEngine(this, address);
                    engine.Initialize();
                    lock (m_engines)
                    {
                        m_engines.Add(engine);
                    }
                }
                else
                {
                    LogMessage(EntryPtMsgType.eeWarning, string.Format("The system has an unknown type {0}. Will not ingest.", systemType));
                }
            }
            catch (Exception ex)
            {
                LogMessage(EntryPtMsgType.eeError, string.Format("Failed to create the engine object for Catch Server at {0}, Ex: {1}", address, ex.Message));
            }
        }

        /// <summary>
        /// Thread proc to monitor the capacity of the Catch Server Bin.
        /// If the bin is full, "overLength" clips will be removed.
        /// </summary>
        private void catchServerBinMonitorProc()
        {
            // Checks the bin every 15 seconds. While the clip count is above m_capacity, it asks
            // MovieHelper to remove old clips and checks again after 2.5 seconds, so an overfull
            // bin drains in steps. For example, with a capacity of 1000 and 1012 clips, a removal
            // runs and a recount follows 2.5 seconds later.
            while (true)
            {
                // num starts at 0 on each pass, so a count that fails normally leads to the long
                // sleep rather than to a removal.
                int num = 0;

                try
                {
                    m_movieHelper.GetNumOfClips(m_catchServerBin, out num);
                }
                catch (Exception ex)
                {
                    LogMessage(EntryPtMsgType.eeError, string.Format("Failed to get number of clips in {0} bin. Ex: {1}", m_catchServerBin, ex.Message));
                }

                if (num > m_capacity)
                {
                    try
                    {
                        m_movieHelper.RemoveOldClips(m_catchServerBin);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(EntryPtMsgType.eeError, string.Format("Failed to delete clips from {0} bin. Ex: {1}", m_catchServerBin, ex.Message));
                    }

                    Thread.Sleep(2500);
                }
                else
                {
                    Thread.Sleep(15000);
                }
            }
        }

        /// <summary>
        /// Stops and removes the first engine whose address matches exactly. The method returns at
        /// once because a foreach over an ArrayList cannot go on after the list is changed. Stop
        /// only sets a flag, so the engine's threads end when they next check it.
        /// </summary>
        public void RemoveServerFromList(string address)
        {
            lock (m_engines)
            {
                foreach (BaseEngine engine in m_engines)
                {
                    if (engine.GetAddress().Equals(address))
                    {
                        engine.Stop();
                        m_engines.Remove(engine);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The duplicate check holds the lock, but creating the engine happens outside it. An empty
        /// sysType is replaced by the stored type. If the address is unknown, the Hashtable indexer
        /// gives null, and CreateEngine logs an unknown-type warning.
        /// </summary>
        public void AddServerToList(string address, string sysType)
        {
            bool existed = false;

            lock (m_engines)
            {
                foreach (BaseEngine engine in m_engines)
                {
                    if (engine.GetAddress().Equals(address))
                    {
                        existed = true;
                        break;
                    }
                }
            }

            if (!existed)
            {
                if (sysType == string.Empty )
                {
                    sysType = (string)m_serverInfo[address];
                }

                CreateEngine(address, sysType);
            }
        }

        /// <summary>
        /// Matches addresses without regard to case, unlike the exact matches used elsewhere. It
        /// returns empty strings when no monitor matches. The monitor's EnumerateAssets runs while
        /// m_serverMap is locked, so calls from all engines run one at a time.
        /// </summary>
        public void EnumerateAssets(string serverAddress, out string systemType, out string assetsXml)
        {
            assetsXml = "";
            systemType = "";

            lock (m_serverMap)
            {
                foreach (DictionaryEntry entry in m_serverMap)
                {
                    if (serverAddress.ToLower().Equals(((string)entry.Key).ToLower()))
                    {
                        BaseMonitor monitor = (BaseMonitor)entry.Value;
                        monitor.EnumerateAssets(out assetsXml);
                        systemType = monitor.GetSysType();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Thread proc which is responsible to update the server list from the configuration file.
        /// </summary>
        private void UpdateFromCnfgFileProc()
        {
            // Each pass acts on at most one change, and then starts a new pass at once without the
            // 10-second sleep. For example, if A is dropped from the file and B is added, pass 1
            // removes A and pass 2 adds B. Pass 3 finds no change, and the loop after it sleeps
            // again.
            bool check = true;

            while (true)
            {
                if (check) Thread.Sleep(10 * 1000);
                else check = true;

                try
                {
                    // Get the server list from the configuration file
                    Hashtable cnfgSystemList = new Hashtable();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(Utils.CNFG_FILE);

                    XmlNodeList systemNodes = xmlDoc.SelectNodes(".//System");
                    foreach (XmlNode node in systemNodes)
                    {
                        string address = node.FirstChild.InnerText;
                        string type = node.LastChild.InnerText;

                        // As in GetServerInfo, the first entry for a repeated address wins.
                        if (!cnfgSystemList.ContainsKey(address))
                        {
                            cnfgSystemList.Add(address, type);
                        }
                    }

                    // Check whether existing catch server has been removed from the configuration file.
                    foreach (DictionaryEntry entry in m_serverMap)
                    {
                        // Both address and type must match. If the type for an address changes in
                        // the file, that address is removed on one pass and added back with its
                        // new type on the next.
                        string serverType = ((BaseMonitor)entry.Value).GetSysType();
                        string serverAdd = (string)entry.Key;
                        bool found = false;
                        foreach (DictionaryEntry entry2 in cnfgSystemList)
                        {
                            string address = (string)entry2.Key;
                            string type = (string)entry2.Value;
                            if (address.Equals(serverAdd) && type.Equals(serverType))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // The removal changes m_serverMap while it is being enumerated.
                            // Breaking out here avoids an InvalidOperationException on the next
                            // step of the enumerator.
                            ExistingServerRemovedFromCnfgFile(serverAdd);
                            check = false;
                            break;
                        }
                    }

                    if (!check)
                    {
                        // check is false here, so the next pass runs immediately against the
                        // changed map.
                        continue;
                    }

                    // Check whether any new catch server has been added to the list.
                    foreach (DictionaryEntry entry in cnfgSystemList)
                    {
                        string newServerAdd = (string)entry.Key;
                        string newServerType = (string)entry.Value;

                        bool found = false;
                        foreach (DictionaryEntry entry2 in m_serverMap)
                        {
                            string serverAdd = (string)entry2.Key;
                            string serverType = ((BaseMonitor)entry2.Value).GetSysType();
                            if (newServerAdd.Equals(serverAdd) && newServerType.Equals(serverType))
                            {
                                found = true;
                                break;
                            }
                        }

                        // When a monitor cannot be built for the address, no map entry appears.
                        // The loop then goes on to the later entries, and this address is tried
                        // again on each following pass.
                        if (!found)
                        {
                            NewServerAddedToCnfgFile(newServerAdd, newServerType);
                            // A system that got no monitor is tried again on the next pass, after
                            // the sleep, and does not hold back the systems after it.
                            if (m_serverMap.ContainsKey(newServerAdd))
                            {
                                check = false;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(EntryPtMsgType.eeError, string.Format("Failed to check the configuration file. Ex: {0}", ex.Message));
                }
            }// while (true)
        }

        /// <summary>
        /// Drops the monitor and the stored type under their own locks, and then stops and unlists
        /// the engine.
        /// </summary>
        private void ExistingServerRemovedFromCnfgFile(string address)
        {
            lock (m_serverMap)
            {
                m_serverMap.Remove(address);
            }
            lock (m_serverInfo)
            {
                m_serverInfo.Remove(address);
            }

            RemoveServerFromList(address);
        }

        /// <summary>
        /// Records the address in m_serverInfo only when its monitor was built and added. It then
        /// asks AddServerToList for an engine, which is created only if none is running for the
        /// address.
        /// </summary>
        private void NewServerAddedToCnfgFile(string address, string sysType)
        {
            //If it is a DG system
            if (sysType == Utils.DG_SYSTEM)
            {
                try
                {
                    DGMonitor monitor = new DGMonitor(this, address);
                    lock (m_serverMap)
                    {
                        m_serverMap.Add(address, monitor);
                    }
                    lock (m_serverInfo)
                    {
                        m_serverInfo.Add(address, Utils.DG_SYSTEM);
                    }
                    LogMessage(EntryPtMsgType.eeMsg, string.Format("Monitor for DG system at {0} has been started successfully", address));
                }
                catch (Exception ex)
                {
                    LogMessage(EntryPtMsgType.eeError, string.Format("Failed to create monitor object for DG system at {0}. Ex: {1}", address, ex.Message));
                }
            }
            //If it is a VYVX system
            else if (sysType == Utils.VYVX_SYSTEM)
            {
                try
                {
                    VyvxMonitor monitor = new VyvxMonitor();
                    lock (m_serverMap)
                    {
                        m_serverMap.Add(address, monitor);
                    }
                    lock (m_serverInfo)
                    {
                        m_serverInfo.Add(address, Utils.VYVX_SYSTEM);
                    }
                    LogMessage(EntryPtMsgType.eeMsg, string.Format("Monitor for Vyvx system at {0} has been started successfully", address));
                }
                catch (Exception ex)
                {
                    LogMessage(EntryPtMsgType.eeError, string.Format("Failed to create monitor object for Vyvx system at {0}. Ex: {1}", address, ex.Message));
                }
            }

            //start engine for this server.
            AddServerToList(address, sysType);
        }

        /// <summary>
        /// CatchServerBin and ShallowCopyBin are required, and a missing element ends startup.
        /// Capacity is optional. A missing configuration file is also an error.
        /// </summary>
        private void GetConfiguration()
        {
            string confgFile = Utils.CNFG_FILE;
            
            if (File.Exists(confgFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(confgFile);

                try
                {
                    // SelectSingleNode returns null when the element is absent. Reading InnerText
                    // then throws, and the catch replaces that with a clearer message.
                    XmlNode node = xmlDoc.SelectSingleNode(".//K2/CatchServerBin");
                    m_catchServerBin = node.InnerText.Trim();
                }
                catch
                {
                    throw new Exception("Failed to get catch server bin name from configuration file.");
                }

                try
                {
                    XmlNode node = xmlDoc.SelectSingleNode(".//K2/ShallowCopyBin");
                    m_shallowCopyBin = node.InnerText.Trim();
                }
                catch
                {
                    throw new Exception("Failed to get shallow copy bin name from configuration file.");
                }

                try
                {
                    XmlNode node = xmlDoc.SelectSingleNode(".//K2/Capacity");
                    // For example, " 500 " becomes 500 after Trim, while "abc" throws a
                    // FormatException and the capacity falls back to 1000.
                    m_capacity = Convert.ToInt32(node.InnerText.Trim());
                }
                catch (Exception ex)
                {
                    m_capacity = Utils.DEFAULT_CAPACITY;
                    LogMessage(EntryPtMsgType.eeWarning, string.Format("Failed to get capacity setting of catch server bin from configuration file. Will use default value. Ex: {0}", ex.Message));
                }
            }
            else
            {
                throw new Exception("Configuration file is not found.");
            }
        }

        /// <summary>
        /// Queues a copy from srcUml into the catch server bin, with the clip named after houseId,
        /// and returns the queue token that the caller polls.
        /// </summary>
        public void IngestAsset(string srcUml, string houseId, out int token)
        {
            // With bin B and houseId X, the destination is "localhost/explodedFile/V:/B/X".
            // DGEngine later takes the text after the last '/' of the destination as the clip
            // name, so it gets back houseId only when houseId contains no '/'.
            string destUml = "localhost/explodedFile/V:/" + m_catchServerBin + "/" + houseId;
            m_iXfrQueue.AddXfrItem(srcUml, destUml, "Import File", out token);
        }

        /// <summary>
        /// Checks whether a clip with spacific name exists in a specified group.
        /// </summary>
        /// <param name="groupName">the name of group</param>
        /// <param name="clipName">the name of clip</param>
        /// <returns>true if the clip exists, false if the clip doesn't exist</returns>
        public bool AssetExist(string groupName, string clipName)
        {
            return m_movieHelper.AssetExist(groupName, clipName);
        }

        public IAppServerLog GetLog()
        {
            return m_logger;
        }

        public IXfrQueue GetXfrQueue()
        {
            return m_iXfrQueue;
        }

        public MovieHelper GetMovieHelper()
        {
            return m_movieHelper;
        }

        public string GetCatchServerBin()
        {
            return m_catchServerBin;
        }

        public string GetShallowCopyBin()
        {
            return m_shallowCopyBin;
        }

        /// <summary>
        /// Logs through the application log when it exists, or otherwise to the Windows event log.
        /// In both cases it then throws, so each caller stops at this point.
        /// </summary>
        private void LogMessageAndThrowException(string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(EntryPtMsgType.eeException, 0, errMsg);
            }
            else
            {
                System.Diagnostics.EventLog.WriteEntry("CatchServerEngine", errMsg, System.Diagnostics.EventLogEntryType.Error);
            }

            throw new Exception(errMsg);
        }

        /// <summary>
        /// Without a logger, errors and warnings keep their level in the event log, and any other
        /// type is written with the default level.
        /// </summary>
        private void LogMessage(EntryPtMsgType msgType, string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(msgType, 0, errMsg);
            }
            else
            {
                if (msgType == EntryPtMsgType.eeError)
                {
                    System.Diagnostics.EventLog.WriteEntry("CatchServerEngine", errMsg, System.Diagnostics.EventLogEntryType.Error);
                }
                else if (msgType == EntryPtMsgType.eeWarning)
                {
                    System.Diagnostics.EventLog.WriteEntry("CatchServerEngine", errMsg, System.Diagnostics.EventLogEntryType.Warning);
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry("CatchServerEngine", errMsg);
                }
            }
        }
    }
}
