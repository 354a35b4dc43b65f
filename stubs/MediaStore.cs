// Stand-in for the application server's media store: the bins and clips of volume V:, kept in
// memory, each clip with its lastChangedTime and its extension XML. Names are taken by the part
// after "V:/", that is "<bin>" or "<bin>/<clip>"; BinExists answers only names of bins ("bin/...").
using System;
using System.Collections;
using System.Text.RegularExpressions;
using GrassValley.Mseries.Editor;

namespace GrassValley.Mseries.Editor
{
    public interface IEditor
    {
        void CreateExtension(string path, int index, string company, string type, string name, string version, string xml);
    }
}

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr
    {
        void DeleteAsset(string name);
        void EnumerateAssets(string volume, string bin, ref int count);
        void CopyAsset(string srcName, string destName);
        object GetProperty(string name, string property);
        int SelectAssets(string query, ref int lockId);
        void GetResultProperty(int queryId, string property, int start, int count, out int lockId, out object values);
        void CloseResults(int queryId);
        bool BinExists(string name);
        bool AssetExists(string name);
        void CreateBin(string volume, string bin);
        IEditor CreateEditor(string name);
    }

    public class MediaStore : IMediaMgr
    {
        private class Clip
        {
            public DateTime LastChangedTime;
            public string ExtensionXml = "";
        }

        private class Bin
        {
            public string Id;
            public Hashtable Clips = new Hashtable();
        }

        private class ClipEditor : IEditor
        {
            private Clip m_clip;

            public ClipEditor(Clip clip)
            {
                m_clip = clip;
            }

            public void CreateExtension(string path, int index, string company, string type, string name, string version, string xml)
            {
                m_clip.ExtensionXml = xml;
            }
        }

        private static Regex s_query = new Regex(@"^Movie\.name not like '(.*)%' and Movie\.binId = '(.*)' ORDER BY Movie\.lastChangedTime ASC$");

        private Hashtable m_bins = new Hashtable();
        private Hashtable m_results = new Hashtable();
        private int m_lastId = 0;

        public void CreateBin(string volume, string bin)
        {
            lock (m_bins)
            {
                Bin newBin = new Bin();
                newBin.Id = (++m_lastId).ToString();
                m_bins.Add(bin, newBin);
            }
        }

        public bool BinExists(string name)
        {
            lock (m_bins)
            {
                return name.StartsWith("bin/") && m_bins.ContainsKey(SplitName(name)[0]);
            }
        }

        public bool AssetExists(string name)
        {
            lock (m_bins)
            {
                return FindClip(name) != null;
            }
        }

        public void EnumerateAssets(string volume, string bin, ref int count)
        {
            lock (m_bins)
            {
                count = GetBin(bin).Clips.Count;
            }
        }

        public void AddClip(string name, DateTime lastChangedTime)
        {
            lock (m_bins)
            {
                string[] parts = SplitName(name);
                Clip clip = new Clip();
                clip.LastChangedTime = lastChangedTime;
                GetBin(parts[0]).Clips[parts[1]] = clip;
            }
        }

        public string GetExtensionXml(string name)
        {
            lock (m_bins)
            {
                return GetClip(name).ExtensionXml;
            }
        }

        public void DeleteAsset(string name)
        {
            lock (m_bins)
            {
                string[] parts = SplitName(name);
                GetClip(name);
                GetBin(parts[0]).Clips.Remove(parts[1]);
            }
        }

        public void CopyAsset(string srcName, string destName)
        {
            lock (m_bins)
            {
                string extensionXml = GetClip(srcName).ExtensionXml;
                AddClip(destName, DateTime.Now);
                GetClip(destName).ExtensionXml = extensionXml;
            }
        }

        public object GetProperty(string name, string property)
        {
            if (property != "binId")
            {
                throw new ArgumentException(string.Format("Unknown property {0}", property));
            }
            lock (m_bins)
            {
                return GetBin(SplitName(name)[0]).Id;
            }
        }

        /// <summary>
        /// Carries out the query that MovieHelper.RemoveOldClips sends: the clips of one bin whose
        /// names do not start with a prefix, oldest first.
        /// </summary>
        public int SelectAssets(string query, ref int lockId)
        {
            Match match = s_query.Match(query);
            if (!match.Success)
            {
                throw new ArgumentException(string.Format("Unsupported query {0}", query));
            }
            string prefix = match.Groups[1].Value;
            string binId = match.Groups[2].Value.Replace("''", "'");

            lock (m_bins)
            {
                ArrayList names = new ArrayList();
                ArrayList times = new ArrayList();
                foreach (Bin bin in m_bins.Values)
                {
                    if (bin.Id != binId)
                    {
                        continue;
                    }
                    foreach (DictionaryEntry entry in bin.Clips)
                    {
                        if (!((string)entry.Key).StartsWith(prefix))
                        {
                            names.Add(entry.Key);
                            times.Add(((Clip)entry.Value).LastChangedTime);
                        }
                    }
                }
                object[] sortedNames = names.ToArray();
                Array.Sort(times.ToArray(), sortedNames);

                int queryId = ++m_lastId;
                m_results.Add(queryId, sortedNames);
                return queryId;
            }
        }

        public void GetResultProperty(int queryId, string property, int start, int count, out int lockId, out object values)
        {
            lock (m_bins)
            {
                object[] names = (object[])m_results[queryId];
                ArrayList rows = new ArrayList();
                for (int i = start; i < names.Length && i < start + count; i++)
                {
                    rows.Add(new object[] { names[i] });
                }
                lockId = 0;
                values = rows.ToArray();
            }
        }

        public void CloseResults(int queryId)
        {
            lock (m_bins)
            {
                m_results.Remove(queryId);
            }
        }

        public IEditor CreateEditor(string name)
        {
            lock (m_bins)
            {
                return new ClipEditor(GetClip(name));
            }
        }

        private static string[] SplitName(string name)
        {
            return name.Substring(name.IndexOf("V:/") + 3).Split('/');
        }

        private Bin GetBin(string bin)
        {
            Bin found = (Bin)m_bins[bin];
            if (found == null)
            {
                throw new ArgumentException(string.Format("Bin {0} is not found", bin));
            }
            return found;
        }

        private Clip FindClip(string name)
        {
            string[] parts = SplitName(name);
            Bin bin = (Bin)m_bins[parts[0]];
            return bin == null ? null : (Clip)bin.Clips[parts[1]];
        }

        private Clip GetClip(string name)
        {
            Clip clip = FindClip(name);
            if (clip == null)
            {
                throw new ArgumentException(string.Format("Clip {0} is not found", name));
            }
            return clip;
        }
    }
}
