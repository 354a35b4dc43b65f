using System;
using System.Collections;
using System.IO;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using Stubs;
using Xunit;

namespace CatchServerObj.Tests
{
    public class BinTests
    {
        [Fact]
        public void BinMonitorDeletesOldestClipsDownToCapacity()
        {
            AppServer appServer = new AppServer();
            MediaStore store = appServer.GetMediaStore();
            store.CreateBin("V:", Helpers.CATCH_BIN);
            // The two "~" clips get the oldest time, and C0 to C12 follow a minute apart. With
            // capacity 6 over 15 clips, the expected survivors are "~T1", "~T2" and C10 to C12,
            // five in all. So only C0 to C9 go, and the "~" clips are kept despite being oldest.
            DateTime start = DateTime.Now.AddHours(-1);
            store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "~T1"), start);
            store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "~T2"), start);
            for (int i = 0; i < 13; i++)
            {
                store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "C" + i), start.AddMinutes(i + 1));
            }

            Helpers.Start(appServer, Helpers.WriteConfig("6"));

            int count = 0;
            // The lambda writes count on each poll, and WaitUntil polls once more at the end, so
            // count holds the last enumeration, which must then be exactly 5.
            Assert.True(Helpers.WaitUntil(() => { store.EnumerateAssets("V:", Helpers.CATCH_BIN, ref count); return count <= 6; }, 30));
            Assert.Equal(5, count);
            foreach (string clip in new string[] { "~T1", "~T2", "C10", "C11", "C12" })
            {
                Assert.True(store.AssetExists(Helpers.ClipName(Helpers.CATCH_BIN, clip)), clip);
            }
        }

        [Fact]
        public void WatcherFollowsSystemsTakenOutOfAndPutIntoTheFile()
        {
            DGServer dgOut = Helpers.StartDG(new string[0], new string[0], new string[0]);
            DGServer dgIn = Helpers.StartDG(new string[] { Helpers.Spot("IN", "ISCI_IN", "in.mpg") }, new string[0], new string[0]);
            AppServer appServer = new AppServer();
            string cnfgFile = Helpers.WriteConfig("1000", dgOut.GetAddress(), Utils.DG_SYSTEM);
            CatchServerObj engine = Helpers.Start(appServer, cnfgFile);
            string type = "", xml = "";
            engine.EnumerateAssets(dgOut.GetAddress(), out type, out xml);
            Assert.Equal(Utils.DG_SYSTEM, type);
            // The first DGEngine and its ingest thread are captured before the file changes, so
            // both can still be checked after they are replaced.
            ArrayList engines = (ArrayList)Helpers.GetField(engine, "m_engines");
            DGEngine outEngine = (DGEngine)engines[0];
            Thread outIngestThread = (Thread)Helpers.GetField(outEngine, "m_ingestThread");

            // dgOut turns into a Vyvx System, and a system of an unknown type is listed.
            File.Copy(Helpers.WriteConfig("1000", dgIn.GetAddress(), Utils.DG_SYSTEM, dgOut.GetAddress(), Utils.VYVX_SYSTEM, "127.0.0.1:3", "Other System"), cnfgFile, true);

            // The old DG address is now a Vyvx System, and the unknown third System must add no
            // engine. The wait ends only when the list holds two engines, neither of them the
            // first DGEngine.
            Assert.True(Helpers.WaitUntil(() => { engine.EnumerateAssets(dgIn.GetAddress(), out type, out xml); lock (engines) { return type == Utils.DG_SYSTEM && engines.Count == 2 && !engines.Contains(outEngine); } }, 60));
            Assert.Contains("<isci>ISCI_IN</isci>", xml);
            // Across the whole wait, the test allows at most three warnings for the unknown type.
            Assert.True(appServer.GetLog().Count("has an unknown type Other System") <= 3);
            Assert.Single(engines.ToArray(), e => e is VyvxEngine && ((VyvxEngine)e).GetAddress() == dgOut.GetAddress());
            engine.EnumerateAssets(dgOut.GetAddress(), out type, out xml);
            Assert.Equal(Utils.VYVX_SYSTEM, type);
            Assert.Equal("", xml);
            // The replaced engine's ingest thread has to end within 15 seconds.
            Assert.True(Helpers.WaitUntil(() => !outIngestThread.IsAlive, 15));
            dgOut.Stop();
            dgIn.Stop();
        }

        [Fact]
        public void DeleteClipAnswersWhetherTheClipWasDeleted()
        {
            AppServer appServer = new AppServer();
            MediaStore store = appServer.GetMediaStore();
            CatchServerObj engine = Helpers.Start(appServer, Helpers.WriteConfig("1000"));
            store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "GONE"), DateTime.Now);

            Assert.True(engine.GetMovieHelper().DeleteClip(Helpers.CATCH_BIN, "GONE"));
            Assert.False(store.AssetExists(Helpers.ClipName(Helpers.CATCH_BIN, "GONE")));
            Assert.False(engine.GetMovieHelper().DeleteClip(Helpers.CATCH_BIN, "GONE"));
        }
    }
}
