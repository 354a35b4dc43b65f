/*
 * Tests that the catch server engine refuses to be constructed on an unlicensed app server, and
 * that it fails to start when its configuration file is absent. They also check that starting it
 * creates the shallow bin, leaves an existing catch bin and its clips in place, and falls back to
 * a capacity of 1000. Each test builds its own app server.
 */
using System;
using System.IO;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;
using Xunit;

namespace CatchServerObj.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConstructorRefusesWithoutLicence()
        {
            AppServer appServer = new AppServer();
            // Assert.Throws matches the exact type, so the plain Exception from a fresh,
            // unlicensed AppServer is required.
            Exception ex = Assert.Throws<Exception>(() => new CatchServerObj(appServer, new XfrQueue(appServer)));
            Assert.Equal("CatchServerEngine is not licensed", ex.Message);
        }

        [Fact]
        public void StartMakesMissingBinKeepsExistingOneAndDefaultsCapacity()
        {
            AppServer appServer = new AppServer();
            MediaStore store = appServer.GetMediaStore();
            store.CreateBin("V:", Helpers.CATCH_BIN);
            // The clip lets the test prove that Start keeps an existing catch bin rather than
            // recreating or clearing it.
            store.AddClip(Helpers.ClipName(Helpers.CATCH_BIN, "KEPT"), DateTime.Now);

            // The null argument is expected to give a configuration with no usable capacity
            // setting, as the log check below relies on.
            CatchServerObj engine = Helpers.Start(appServer, Helpers.WriteConfig(null));

            Assert.True(store.BinExists("bin/cmf//localhost/V:/" + Helpers.SHALLOW_BIN));
            Assert.True(store.AssetExists(Helpers.ClipName(Helpers.CATCH_BIN, "KEPT")));
            Assert.Equal(1000, Helpers.GetField(engine, "m_capacity"));
            Assert.True(appServer.GetLog().Contains("Failed to get capacity setting of catch server bin from configuration file. Will use default value."));
        }

        [Fact]
        public void StartFailsWithoutConfigurationFile()
        {
            // The path sits in a "missing" folder under the temp directory, so the file cannot
            // exist.
            Exception ex = Assert.Throws<Exception>(() => Helpers.Start(new AppServer(), Path.Combine(Path.GetTempPath(), "missing", "CatchServerMonitorConfig.xml")));
            Assert.Equal("Configuration file is not found.", ex.Message);
        }
    }
}
