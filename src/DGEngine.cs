using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Threading;

using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.AppServerLog;

namespace CatchServerObj
{
    /// <summary>
    /// Each DG server has one engine to retreive the spots from this server, and do ingestion.
    /// </summary>
    public class DGEngine : BaseEngine
    {
        #region | data members |

        // The reference to the object which created this engine.
        CatchServerObj m_manager = null;

        // The reference to the transfer queue associated to the application engine.
        private IXfrQueue m_xfrQueue = null;

        // Record number of ingest fails for each spot.
        private Hashtable m_spotList = null;

        // metadata associated with a clip to be ingested.
        private Hashtable m_metadataList = null;

        // thread proc to pull spot info from the catch server every 30 seconds.
        private Thread m_pullThread = null;

        // thread proc to ingest spots from the catch server.
        private Thread m_ingestThread = null;

        #endregion

        /// <summary>
        /// m_spotList maps a house id to its count of failed transfers, and m_metadataList maps the
        /// same key to its wrapped spot XML.
        /// </summary>
        public DGEngine(CatchServerObj manager, string address)
        {
            m_address = address;
            m_manager = manager;            
            m_xfrQueue = manager.GetXfrQueue();
            m_spotList = new Hashtable();
            m_metadataList = new Hashtable();
        }

        public void Initialize()
        {
            // Start a thread to retrieve the asset information from the specified Cache Server.
            m_pullThread = new Thread(new ThreadStart(PullThreadProc));
            m_pullThread.IsBackground = true;
            m_pullThread.Start();

            // Start a thread to ingest the assets in the local list.
            m_ingestThread = new Thread(new ThreadStart(IngestThreadProc));
            m_ingestThread.IsBackground = true;
            m_ingestThread.Start();
        }

        /// <summary>
        /// Thread proc to pull spot info from catch server
        /// </summary>
        private void PullThreadProc()
        {
            // Spots are enumerated every 30 s; after a parse error the retry comes after 10 s.
            while (!m_stop)
            {
                try
                {
                    string systemType;
                    string assetsXml;

                    try
                    {
                        m_manager.EnumerateAssets(m_address, out systemType, out assetsXml);
                    }
                    catch (Exception ex)
                    {
                        m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to enumerate spots from catch server at {0}. Ex: {1}", m_address, ex.Message));
                        Thread.Sleep(30 * 1000);
                        continue;
                    }

                    try
                    {
                        int numSpots = 0;
                        string mediaPath = "";

                        // Parsing the xml returned by monitor.
                        XmlTextReader reader = new XmlTextReader(new StringReader(assetsXml));
                        // With no resolver, external entities and DTDs in the returned XML are not
                        // fetched.
                        reader.XmlResolver = null;
                        reader.Read();
                        while (!reader.EOF)
                        {
                            XmlNodeType nType = reader.NodeType;
                            if (nType == XmlNodeType.Element)
                            {
                                // If it is a header node
                                if (reader.Name.Equals("header"))
                                {
                                    // The header must come before the spots, because each spot
                                    // takes the media path seen last; spots before any header get
                                    // an empty path.
                                    ParseHeader(reader.ReadOuterXml(), out numSpots, out mediaPath);
                                    continue;
                                }
                                // If it is a spot node
                                else if (reader.Name.Equals("spot"))
                                {
                                    // ReadOuterXml already moves the reader to the node after the
                                    // element, so that node is examined next without another Read.
                                    AddAsset(reader.ReadOuterXml(), mediaPath);
                                    continue;
                                }
                            }
                            reader.Read();
                        }
                        reader.Close();
                    }
                    catch (Exception ex)
                    {
                        m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to parse the spots enumerated from catch server at {0}. Ex: {1}", m_address, ex.Message));
                        Thread.Sleep(10 * 1000);
                        continue;
                    }

                    Thread.Sleep(30 * 1000);
                }
                catch (Exception ex)
                {
                    m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to enumerate spots from catch server at {0}. Ex: {1}", m_address, ex.Message));
                    Thread.Sleep(30 * 1000);
                }
            }//while(!m_stop)
        }

        private void IngestThreadProc()
        {
            while (!m_stop)
            {
                string strHouID = "";
                bool usable = true;

                try
                {
                    lock (m_spotList)
                    {
                        // Only the first key in the table is examined on each pass; if its clip
                        // already exists, it is dropped and the loop goes round again.
                        IEnumerator iDE = m_spotList.Keys.GetEnumerator();
                        while (iDE.MoveNext())
                        {
                            usable = true;
                            strHouID = (string)iDE.Current;

                            // If a clip with same name has existed in the Catch Server Bin or the default bin,
                            // this spot will not be ingested.
                            if (ExistInCatchServerBin(m_manager.GetCatchServerBin(), m_manager.GetShallowCopyBin(), strHouID))
                            {
                                m_spotList.Remove(strHouID);
                                m_metadataList.Remove(strHouID);
                                m_manager.GetLog().LogMsg(EntryPtMsgType.eeWarning, 0, string.Format("A clip with same name '{0}' has already existed in the catch server bin or 'default' bin. Will not ingest this spot.", strHouID));
                                usable = false;
                                break;
                            }

                            if (usable)
                                break;
                        }
                    }

                    // strHouID stays empty when the list is empty, which leads to the 5 s idle
                    // sleep.
                    if (strHouID.Length > 0 & usable)
                    {
                        int transferToken = 0;
                        try
                        {
                            IngestAsset(strHouID, (string)m_metadataList[strHouID], out transferToken);

                            // Check transfer progress
                            WaitForXfrComplete(transferToken);
                        }
                        catch (COMException ex)
                        {
                            // When the queue is full, the spot is left in the list with no failure
                            // counted, so it is tried again later.
                            if (Utils.EXCEED_QUEUE_CAPACITY_ERR == (uint)ex.ErrorCode)
                            {
                                m_manager.GetLog().LogMsg(EntryPtMsgType.eeWarning, 0, "The transfer queue is full. Will retry ingest later.");
                                Thread.Sleep(5 * 1000);    // Wait for 5 seconds.
                            }
                            else
                            {
                                HandleXfrErr(strHouID);
                            }
                        }
                        catch (Exception)
                        {
                            HandleXfrErr(strHouID);                       
                        }
                    }// if()
                    else
                    {
                        Thread.Sleep(5 * 1000);
                    }
                }
                catch (Exception ex)
                {
                    m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Unknown error in IngestThreadProc(). Ex: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// The item is polled until it ends: every 5 s while Pending, and every 2 s while
        /// Transferring or in any unrecognised state.
        /// </summary>
        private void WaitForXfrComplete(int token)
        {
            while (true)
            {
                string xfrItemXML = "";
                string state = "";
                string clipName = "";

                try
                {
                    m_xfrQueue.GetXfrItemXml(token, out xfrItemXML);
                    GetXfrItemInfo(xfrItemXML, out clipName, out state);

                    // The transfer item is in pending state. We should wait.
                    if (state.Equals("Pending"))
                    {
                        Thread.Sleep(5 * 1000);
                    }
                    // The transfer item is now being transferred. Check again in 2 seconds.
                    else if (state.Equals("Transferring"))
                    {
                        Thread.Sleep(2 * 1000);
                    }
                    // The transfe item has been completed.
                    else if (state.Equals("Done"))
                    {
                        lock (m_spotList)
                        {
                            m_spotList.Remove(clipName);

                            // The metadata must be read before its entry is removed on the next
                            // line.
                            string metadata = GetSpotXml(clipName);
                            m_metadataList.Remove(clipName);
                            
                            // Set metadata to the ingested clip.
                            try
                            {
                                if (metadata.Length > 0)
                                {
                                    // The extension is set on the clip in the catch server bin, so
                                    // this must happen before the copy below.
                                    m_manager.GetMovieHelper().SetMovieExtension(m_manager.GetCatchServerBin(), clipName, metadata);
                                    m_manager.GetLog().LogMsg(EntryPtMsgType.eeMsg, 0, string.Format("Succeeded to ingest the spot --- {0}", clipName));
                                }
                                else
                                {
                                    m_manager.GetLog().LogMsg(EntryPtMsgType.eeWarning, 0, string.Format("Succeeded to ingest the spot --- {0}, but failed to set the XML extension.", clipName));
                                }
                            }
                            catch (Exception ex)
                            {
                                m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Succeeded to ingest the spot --- {0}, but failed to set the XML extension. Ex: {1}", clipName, ex.Message));
                            }
                        }

                        // Create a shallow copy of the ingested clip in the default bin.
                        try
                        {
                            m_manager.GetMovieHelper().CreateShallowCopy(m_manager.GetCatchServerBin(), m_manager.GetShallowCopyBin(), clipName);
                        }
                        catch (Exception ex)
                        {
                            m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to create a shallow copy of clip '{0}' in the 'default' bin. Ex: {1}", clipName, ex.Message));
                        }

                        break;
                    }
                    // If has an error or aborted, record this error and check next item in list
                    else if (state.Equals("Error") || state.Equals("Aborted"))
                    {
                        // clipName comes from the destination path, which is the house id used as
                        // the key in both tables.
                        HandleXfrErr(clipName);
                        break;
                    }
                    else
                    {
                        Thread.Sleep(2 * 1000);
                    }
                }
                catch
                {
                    HandleXfrErr(clipName);
                    break;
                }
            }
        }

        /// <summary>
        /// Add asset to the local queue maintained in SpotQueue
        /// </summary>
        /// <param name="spotXml"></param>
        /// <param name="mediaPath"></param>
        public void AddAsset(string spotXml, string mediaPath)
        {
            // Load the asset xml document
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(spotXml);

            // Get the clip name
            XmlNode housNode = xmlDoc.SelectSingleNode("//spot/house_id");
            // Spots without a house_id, or with an empty one, are skipped.
            if (housNode != null)
            {
                string strHouID = housNode.InnerText;

                if (strHouID.Length > 0)
                {
                    // If a clip with same name has existed in the Catch Server Bin or the default bin,
                    // do not add the asset to the local queue.
                    if (ExistInCatchServerBin(m_manager.GetCatchServerBin(), m_manager.GetShallowCopyBin(), strHouID))
                    {
                        return;
                    }

                    lock (m_spotList)
                    {
                        // If the asset xml doc hasn't been added to the local queue, insert it.           
                        IEnumerator iDE = m_spotList.Keys.GetEnumerator();
                        while (iDE.MoveNext())
                        {
                            string key = (string)iDE.Current;
                            // A spot already queued is not added again, so repeated pulls keep its
                            // failure count.
                            if (key == strHouID)
                            {
                                return;
                            }
                        }

                        m_spotList.Add(strHouID, 0);
                        // For example, path "D:\spots" and spot XML "<spot>...</spot>" give
                        // "<spotxml><media_path>D:\spots</media_path><spot>...</spot></spotxml>",
                        // which IngestAsset reads back.
                        m_metadataList.Add(strHouID, "<spotxml><media_path>" + System.Security.SecurityElement.Escape(mediaPath) + "</media_path>" + spotXml + "</spotxml>");
                    }
                }
            }
        }

        private string GetSpotXml(string clipName)
        {
            // This returns an empty string when the key is missing, which the caller reports as a
            // failure to set the extension.
            if (!m_metadataList.ContainsKey(clipName))
            {
                return "";
            }

            IDictionaryEnumerator iDE = m_metadataList.GetEnumerator();
            while (iDE.MoveNext())
            {
                if (((string)iDE.Key).Equals(clipName))
                {
                    return (string)iDE.Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Parse the xml document of transfer item to get the destination clip name and its state
        /// </summary>
        /// <param name="xml">the input xml document of transfer item</param>
        /// <param name="clipName">the clip name exstracted from destination umk</param>
        /// <param name="state">the state of transfer item</param>
        private void GetXfrItemInfo(string xml, out string clipName, out string state)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xml);
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xDoc.NameTable);
            nsMgr.AddNamespace("ns", "x-schema:#Schema1");
            XmlNode node = xDoc.SelectSingleNode(@"//TransferItems/ns:Data/ns:TransferItem", nsMgr);
            state = node.Attributes.GetNamedItem("State").Value;
            string destUml = node.Attributes.GetNamedItem("DestUml").Value;
            // This takes the text after the last '/', for example
            // "localhost/explodedFile/V:/Bin/ABC" gives "ABC".
            int k = destUml.LastIndexOf("/");
            clipName = destUml.Substring(k + 1, destUml.Length - k - 1);
        }

        private bool ExistInCatchServerBin(string groupName, string shallowCopyBin, string clipName)
        {
            if (m_manager.AssetExist(groupName, clipName))
            {
                return true;
            }

            if (m_manager.AssetExist(shallowCopyBin, clipName))
            {
                return true;
            }

            return false;
        }

        private void IngestAsset(string clipName, string spotXml, out int token)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(spotXml);
            XmlNode pathNode = xmlDoc.SelectSingleNode("//spotxml/media_path");
            XmlNode fileNode = xmlDoc.SelectSingleNode("//spotxml/spot/file_name");
            string srcPath = pathNode.InnerText;

            // This drops the drive letter plus the one character after the colon. For example,
            // "D:\media\spots" becomes "media\spots" and then "media/spots".
            int index = srcPath.IndexOf(":");
            if (index >= 0)
            {
                srcPath = srcPath.Substring(index + 2, srcPath.Length - index - 2);
            }
            srcPath = srcPath.Replace(@"\", "/");

            if (!srcPath.EndsWith("/"))
            { 
                srcPath = srcPath + "/" + fileNode.InnerText;
            }
            else
            {
                srcPath = srcPath + fileNode.InnerText;
            }

            string srcUml = "USERNAME:PASSWORD@" + m_address + "/mpgFile/" + srcPath;
            m_manager.IngestAsset(srcUml, clipName, out token);
        }

        private void HandleXfrErr(string clipName)
        {
            try
            {
                lock (m_spotList)
                {
                    // An unknown clip starts at 1. A known clip is dropped once its count reaches
                    // 2, otherwise its count goes up by one, so a queued spot (0) is given up on
                    // its third failure.
                    if (!m_spotList.ContainsKey(clipName))
                    {
                        m_spotList.Add(clipName, 1);
                        return;
                    }

                    IDictionaryEnumerator iDE = m_spotList.GetEnumerator();
                    while (iDE.MoveNext())
                    {
                        if (((string)iDE.Key).Equals(clipName))
                        {
                            int num = (int)iDE.Value;
                            // The entry is removed before it is re-added, which lets the loop
                            // break straight after changing the table.
                            m_spotList.Remove(clipName);
                            if (num >= 2)
                            {
                                m_metadataList.Remove(clipName);
                                m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to ingest the clip '{0}' from catch server at {1}", clipName, m_address));
                                break;
                            }

                            m_spotList.Add(clipName, num + 1);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                m_manager.GetLog().LogMsg(EntryPtMsgType.eeError, 0, string.Format("HandleXfrErr() failed for catch server at {0}", m_address));
            }
        }

        private void ParseHeader(string headerXml, out int numSpots, out string mediaPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(headerXml);

            XmlNode nodeNumSpots = xmlDoc.SelectSingleNode("//header/num_spots");
            // num_spots and media_path are both required; a missing node throws, and the whole
            // pull pass is logged as a parse failure.
            numSpots = Convert.ToInt32(nodeNumSpots.InnerText);

            XmlNode nodeMediaPath = xmlDoc.SelectSingleNode("//header/media_path");
            mediaPath = nodeMediaPath.InnerText;
        }
    }
}
