// Stand-in for the application server's transfer queue: each item is carried out at once, by
// fetching the source over HTTP and adding the clip to the application server's media store.
using System;
using System.Collections;
using System.Net.Http;
using System.Security;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.TransferQueue
{
    public interface IXfrQueue
    {
        void AddXfrItem(string srcUml, string destUml, string type, out int token);
        void GetXfrItemXml(int token, out string xml);
    }

    public class XfrQueue : IXfrQueue
    {
        private static HttpClient s_httpClient = new HttpClient();

        private MediaStore m_mediaStore;
        private Hashtable m_items = new Hashtable();
        private int m_lastToken = 0;

        public XfrQueue(GrassValley.Mseries.AppServer.AppServer appServer)
        {
            m_mediaStore = appServer.GetMediaStore();
        }

        /// <summary>
        /// "USERNAME:PASSWORD@host:port/mpgFile/path" is fetched as "http://host:port/mpgFile/path";
        /// the clip is named by the last segment of the destination.
        /// </summary>
        public void AddXfrItem(string srcUml, string destUml, string type, out int token)
        {
            string state = "Done";
            try
            {
                s_httpClient.GetByteArrayAsync("http://" + srcUml.Substring(srcUml.IndexOf("@") + 1)).Wait();
                m_mediaStore.AddClip(destUml, DateTime.Now);
            }
            catch (Exception)
            {
                state = "Error";
            }

            lock (m_items)
            {
                token = ++m_lastToken;
                m_items.Add(token, string.Format("<TransferItems><Data xmlns=\"x-schema:#Schema1\"><TransferItem State=\"{0}\" SrcUml=\"{1}\" DestUml=\"{2}\"/></Data></TransferItems>",
                    state, SecurityElement.Escape(srcUml), SecurityElement.Escape(destUml)));
            }
        }

        public void GetXfrItemXml(int token, out string xml)
        {
            lock (m_items)
            {
                if (!m_items.ContainsKey(token))
                {
                    throw new ArgumentException(string.Format("Unknown transfer item {0}", token));
                }
                xml = (string)m_items[token];
            }
        }
    }
}
