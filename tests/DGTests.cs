using System;
using System.Collections;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using Stubs;
using Xunit;

namespace CatchServerObj.Tests
{
    public class DGTests
    {
        [Fact]
        public void ServerListAnswersConfiguredSystemsAndMonitorPingsDG()
        {
            // The address is written with "http://" to have letters whose case can change; the spots
            // have empty house ids, so they are listed and never ingested. SD lists none, so a lookup
            // must reach the HD formats, and the second 720p spot is the newest.
            string[] sd = { };
            string[] hd720p = { Helpers.Spot("", "HD720", "hd720.mpg"), Helpers.Spot("", "HD720B", "hd720b.mpg").Replace("2026-12-01", "2026-12-02") };
            string[] hd1080i = { Helpers.Spot("", "HD1080", "hd1080.mpg") };
            DGServer dg = Helpers.StartDG(sd, hd720p, hd1080i);
            string dgAddress = "http://" + dg.GetAddress();
            AppServer appServer = new AppServer();
            CatchServerObj engine = Helpers.Start(appServer, Helpers.WriteConfig("1000", dgAddress, Utils.DG_SYSTEM, "127.0.0.1:1", Utils.VYVX_SYSTEM));

            string type, xml;
            // The upper-cased address still finds the DG System, so addresses are matched
            // regardless of case. The answer joins the SD, 720p and 1080i inventories in that
            // order, and the empty SD inventory is kept with zero spots.
            engine.EnumerateAssets(dgAddress.ToUpper(), out type, out xml);
            Assert.Equal(Utils.DG_SYSTEM, type);
            Assert.Equal("<totalinventory>" + Helpers.Inventory(sd) + Helpers.Inventory(hd720p) + Helpers.Inventory(hd1080i) + "</totalinventory>", xml);

            engine.EnumerateAssets("127.0.0.1:1", out type, out xml);
            Assert.Equal(Utils.VYVX_SYSTEM, type);
            Assert.Equal("", xml);

            // An address that is in no System element answers an empty type and an empty
            // inventory.
            engine.EnumerateAssets("127.0.0.1:2", out type, out xml);
            Assert.Equal("", type);
            Assert.Equal("", xml);

            // The monitor map is keyed by the address as it is configured, in its original case.
            DGMonitor monitor = (DGMonitor)((Hashtable)Helpers.GetField(engine, "m_serverMap"))[dgAddress];
            monitor.GetAssetXml("HD720B", out xml);
            Assert.Contains("<isci>HD720B</isci>", xml);
            // Index 1 is taken as the 720p sub-monitor. Its last arrival time must become the
            // later of its two spots' times, which belongs only to HD720B, since HD720 and HD1080
            // share the earlier one.
            DGSubMonitor hd720pMonitor = ((DGSubMonitor[])Helpers.GetField(monitor, "m_subMonitors"))[1];
            Assert.True(Helpers.WaitUntil(() => (DateTime)Helpers.GetField(hd720pMonitor, "m_lastArrivalTime") == new DateTime(2026, 12, 2, 10, 0, 0), 5));
            Assert.True(monitor.IsAlive());
            dg.Stop();
            // Once the server stops, the ping fails, so liveness turns false and a failure naming
            // the configured address is logged.
            Assert.False(monitor.IsAlive());
            Assert.True(appServer.GetLog().Contains("Failed to ping the DG system at " + dgAddress));
        }

        [Fact]
        public void IngestsNewSpotsAndSkipsOrGivesUpTheOthers()
        {
            // Of the six SD spots, only NEW has a house id, a served media file and no clip in
            // either bin. NOMEDIA names a file the server lacks, and NOFILE names no file.
            string ingested = Helpers.Spot("NEW", "ISCI1", "new.mpg");
            string[] sd =
            {
                ingested,
                Helpers.Spot(null, "ISCI2", "noid.mpg"),
                Helpers.Spot("INCATCH", "ISCI3", "incatch.mpg"),
                Helpers.Spot("INSHALLOW", "ISCI4", "inshallow.mpg"),
                Helpers.Spot("NOMEDIA", "ISCI5", "nomedia.mpg"),
                Helpers.Spot("NOFILE", "ISCI6", null)
            };
            DGServer dg = Helpers.StartDG(sd, new string[0], new string[0], "new.mpg", "noid.mpg", "incatch.mpg", "inshallow.mpg");
            AppServer appServer = new AppServer();
            MediaStore store = appServer.GetMediaStore();
            store.CreateBin("V:", Helpers.CATCH_BIN);
            store.CreateBin("V:", Helpers.SHALLOW_BIN);
            store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "INCATCH"), DateTime.Now);
            store.AddClip(Helpers.ClipName(Helpers.SHALLOW_BIN, "INSHALLOW"), DateTime.Now);

            Helpers.Start(appServer, Helpers.WriteConfig("1000", dg.GetAddress(), Utils.DG_SYSTEM));

            // This waits up to 60 seconds for NEW to reach the shallow-copy bin and for both
            // failures to be logged.
            Assert.True(Helpers.WaitUntil(() => store.AssetExists(Helpers.ClipName(Helpers.SHALLOW_BIN, "NEW")) && appServer.GetLog().Contains("Failed to ingest the clip 'NOMEDIA'")
                && appServer.GetLog().Contains("Failed to ingest the clip 'NOFILE'"), 60));
            // The spot without a house id is skipped with no failure entry, since such an entry
            // would show an empty name.
            Assert.False(appServer.GetLog().Contains("Failed to ingest the clip ''"));
            Assert.True(appServer.GetLog().Contains("Succeeded to ingest the spot --- NEW"));
            // NEW's clip in the catch bin carries the spot's XML, wrapped with the inventory's
            // media path.
            Assert.Equal(@"<spotxml><media_path>D:\spots</media_path>" + ingested + "</spotxml>", store.GetExtensionXml(Helpers.ClipName(Helpers.CATCH_BIN, "NEW")));
            int count = 0;
            store.EnumerateAssets("V:", Helpers.CATCH_BIN, ref count);
            // Each bin holds its existing clip plus NEW, 1 + 1 = 2. So INCATCH and INSHALLOW were
            // not ingested again, and the failed or skipped spots added nothing.
            Assert.Equal(2, count);
            store.EnumerateAssets("V:", Helpers.SHALLOW_BIN, ref count);
            Assert.Equal(2, count);
            // The clip already in the catch bin keeps its empty extension XML.
            Assert.Equal("", store.GetExtensionXml(Helpers.ClipName(Helpers.CATCH_BIN, "INCATCH")));
            dg.Stop();
        }
    }
}
