using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;
using Stubs;
using Xunit;

// Utils.CNFG_FILE is static and every started engine keeps reading it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatchServerObj.Tests
{
    internal static class Helpers
    {
        public const string CATCH_BIN = "CatchServerBin";
        public const string SHALLOW_BIN = "default";

        /// <summary>
        /// Starts the engine behind the licence check, which the licence stand-in never passes: runs
        /// what the constructor runs after it, in its order.
        /// </summary>
        public static CatchServerObj Start(AppServer appServer, string cnfgFile)
        {
            Utils.CNFG_FILE = cnfgFile;
            CatchServerObj engine = (CatchServerObj)RuntimeHelpers.GetUninitializedObject(typeof(CatchServerObj));
            SetField(engine, "m_serverMap", new Hashtable());
            SetField(engine, "m_engines", new ArrayList());
            engine.SetAppServerLog(appServer);
            engine.SetMediaManager(appServer);
            engine.SetTransferQueue(new XfrQueue(appServer));
            Method("GetConfiguration").Invoke(engine, BindingFlags.DoNotWrapExceptions, null, null, null);
            SetField(engine, "m_movieHelper", new MovieHelper(Utils.CLIPS_TO_REMOVE, engine.GetLog(), (IMediaMgr)GetField(engine, "m_iMediaMgr")));
            foreach (string bin in new string[] { engine.GetCatchServerBin(), engine.GetShallowCopyBin() })
            {
                if (!engine.GetMovieHelper().BinExist(bin))
                {
                    engine.GetMovieHelper().CreateBin(bin);
                }
            }
            SetField(engine, "m_serverInfo", new Hashtable());
            engine.GetServerInfo();
            Thread binMonitor = new Thread((ThreadStart)Method("catchServerBinMonitorProc").CreateDelegate(typeof(ThreadStart), engine));
            binMonitor.IsBackground = true;
            binMonitor.Start();
            SetField(engine, "m_catchServerBinMonitor", binMonitor);
            return engine;
        }

        public static object GetField(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void SetField(CatchServerObj engine, string name, object value)
        {
            typeof(CatchServerObj).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, value);
        }

        private static MethodInfo Method(string name)
        {
            return typeof(CatchServerObj).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Writes a configuration file; systems are pairs of address and type, and a null capacity
        /// leaves the element out.
        /// </summary>
        public static string WriteConfig(string capacity, params string[] systems)
        {
            StringBuilder xml = new StringBuilder("<CatchServerMonitorConfig><K2><CatchServerBin>" + CATCH_BIN + "</CatchServerBin><ShallowCopyBin>" + SHALLOW_BIN + "</ShallowCopyBin>");
            if (capacity != null)
            {
                xml.AppendFormat("<Capacity>{0}</Capacity>", capacity);
            }
            xml.Append("</K2>");
            for (int i = 0; i < systems.Length; i += 2)
            {
                xml.AppendFormat("<System><Address>{0}</Address><Type>{1}</Type></System>", systems[i], systems[i + 1]);
            }
            xml.Append("</CatchServerMonitorConfig>");

            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "CatchServerMonitorConfig.xml");
            File.WriteAllText(path, xml.ToString());
            return path;
        }

        /// <summary>
        /// A spot as a DG system lists it; a null house id or file name leaves the element out.
        /// </summary>
        public static string Spot(string houseId, string isci, string fileName)
        {
            string houseIdXml = houseId == null ? "" : "<house_id>" + houseId + "</house_id>";
            string fileNameXml = fileName == null ? "" : "<file_name>" + fileName + "</file_name>";
            return "<spot>" + houseIdXml + "<isci>" + isci + "</isci>" + fileNameXml + "<arrival_date_time>2026-12-01 10:00:00</arrival_date_time></spot>";
        }

        /// <summary>
        /// Starts a DG stand-in over a folder written as a DG system publishes it: the SD, 720p and
        /// 1080i inventories of the given spots, and the given media files under mpgFile/spots.
        /// </summary>
        public static DGServer StartDG(string[] sdSpots, string[] hd720pSpots, string[] hd1080iSpots, params string[] mediaFiles)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "cgi-bin"));
            Directory.CreateDirectory(Path.Combine(folder, "mpgFile", "spots"));
            WriteInventory(Path.Combine(folder, "cgi-bin", "nph-wwwbrowse"), sdSpots);
            WriteInventory(Path.Combine(folder, "cgi-bin", "nph-wwwbrowse-hd720p"), hd720pSpots);
            WriteInventory(Path.Combine(folder, "cgi-bin", "nph-wwwbrowse-hd1080i"), hd1080iSpots);
            foreach (string mediaFile in mediaFiles)
            {
                File.WriteAllText(Path.Combine(folder, "mpgFile", "spots", mediaFile), "MPEG");
            }
            return new DGServer(folder, 0);
        }

        public static string Inventory(string[] spots)
        {
            return string.Format(@"<inventory><header><num_spots>{0}</num_spots><media_path>D:\spots</media_path></header>{1}</inventory>", spots.Length, string.Concat(spots));
        }

        private static void WriteInventory(string path, string[] spots)
        {
            File.WriteAllText(path, "<?xml version=\"1.0\"?><wwwbrowse><time>2026-12-01 10:00:00</time>" + Inventory(spots) + "</wwwbrowse>");
        }

        public static string ClipName(string bin, string clip)
        {
            return string.Format("edl/cmf//localhost/V:/{0}/{1}", bin, clip);
        }

        /// <summary>
        /// Polls the condition until it holds or the bound passes, and gives its last answer.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            return condition();
        }
    }
}
