/*
 * Wraps IMediaMgr calls to delete, copy, check, tag and create clips and bins on volume V:,
 * building clip names as edl/cmf//localhost/V:/bin/clip and bin names as
 * bin/cmf//localhost/V:/bin. RemoveOldClips deletes the oldest clips in a bin and carries its
 * removal count across calls. Each failed delete raises that count for the next call, and a pass
 * with no failure resets it to the constructor's value. Apart from DeleteClip and the per-clip
 * deletes in RemoveOldClips, media-manager exceptions reach the caller.
 */
using System;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.Editor;

namespace CatchServerObj
{
    // This class is used mainly to manupulate clips, and to remove older clips under given Bins.
    public class MovieHelper
    {
        private IMediaMgr m_mediaMgr;
        /// <summary>
        /// Number of oldest clips the next RemoveOldClips call requests; it grows by one per failed
        /// delete.
        /// </summary>
        private int m_numClipsToRemove;
        /// <summary>
        /// Starting count that m_numClipsToRemove returns to after a pass where every delete
        /// succeeded.
        /// </summary>
        private int m_originNumClipsToRemove;

        // For log usage
        private IAppServerLog m_log;

        public MovieHelper(int numClipsToRemove, IAppServerLog log, IMediaMgr mediaMgr)
        {
            m_numClipsToRemove = numClipsToRemove;
            m_originNumClipsToRemove = numClipsToRemove;
            m_log = log;
            m_mediaMgr = mediaMgr;
        }

        public bool DeleteClip(string groupName, string movieName)
        {
            try
            {
                string movieFullName = string.Format("edl/cmf//localhost/V:/{0}/{1}", groupName, movieName);
                m_mediaMgr.DeleteAsset(movieFullName);
            }
            catch
            {
                // Any exception from DeleteAsset is swallowed and reported only as false.
                return (false);
            }
            
            return (true);
        }

        public void GetNumOfClips(string catchServerBin, out int count)
        {
            int numClips = 0;
            // The count comes back through the ref argument, not the return value.
            m_mediaMgr.EnumerateAssets("V:", catchServerBin, ref numClips);
            count = numClips;
        }

        public void CreateShallowCopy(string catchServerBin, string shallowCopyBin, string movieName)
        {
            string srcFullName = string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, movieName);
            string destFullName = string.Format("edl/cmf//localhost/V:/{0}/{1}", shallowCopyBin, movieName);
            m_mediaMgr.CopyAsset(srcFullName, destFullName);
        }

        public void RemoveOldClips(string catchServerBin)
        {
            int lockId = 0;
            string binFullName = string.Format("bin/cmf//localhost/V:/{0}", catchServerBin);
            string binId = (string)m_mediaMgr.GetProperty(binFullName, "binId");
            // Selects movies in the bin whose names don't start with '~', oldest change first.
            // Single quotes in binId are doubled, so a'b becomes 'a''b' and stays one SQL literal.
            string query = string.Format("Movie.name not like '~%' and Movie.binId = '{0}' ORDER BY Movie.lastChangedTime ASC", binId == null ? null : binId.Replace("'", "''"));
            int queryId = m_mediaMgr.SelectAssets(query, ref lockId);
            bool bAllDeleted = true;
            try
            {
                object movieNames = null;
                // Requests the name column for m_numClipsToRemove rows starting at row 0.
                m_mediaMgr.GetResultProperty(queryId, "name", 0, m_numClipsToRemove, out lockId, out movieNames);
                object[] movieList = (object[])movieNames;

                // Each row is an object array whose first element is the movie name.
                foreach (object[] clips in movieList)
                {
                    try
                    {
                        m_mediaMgr.DeleteAsset(string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, clips[0]));
                    }
                    catch (Exception)
                    {
                        m_log.LogMsg(EntryPtMsgType.eeError, 0, string.Format("Failed to delete movie V:/{0}/{1}", catchServerBin, clips[0]));
                        bAllDeleted = false;
                        // With a count of 5 and one failed delete, the next call requests 6 clips.
                        m_numClipsToRemove++;
                    }
                }
            }
            finally
            {
                // Closes the query result even if fetching or casting the names throws.
                m_mediaMgr.CloseResults(queryId);
            }

            if (bAllDeleted)
            {
                m_numClipsToRemove = m_originNumClipsToRemove;
            }
        }

        public bool BinExist(string groupName)
        {
            string binFullName = "bin/cmf//localhost/V:/" + groupName;
            return m_mediaMgr.BinExists(binFullName);
        }

        public bool AssetExist(string groupName, string clipName)
        {
            string assetFullName = string.Format("edl/cmf//localhost/V:/{0}/{1}", groupName, clipName);
            return m_mediaMgr.AssetExists(assetFullName);
        }

        public void SetMovieExtension(string catchServerBin, string clipName, string extensionXml)
        {
            string fullName = string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, clipName);

            // Attaches the XML as metadata on the clip through an editor opened on its full name.
            m_mediaMgr.CreateEditor(fullName).CreateExtension("", -1, "Minerex", "MetadataProperty", "Catch Server Attributes", "1", extensionXml);
        }

        // Create the catch server bin.
        public void CreateBin(string catchServerBin)
        {
            m_mediaMgr.CreateBin("V:", catchServerBin);
        }
    }
}
