// The host's part: constructs the engine with the stand-in application server and transfer queue,
// as the media server's application server does when it loads the plug-in.
using System;
using System.IO;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;

namespace CatchServerObj.Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            Utils.CNFG_FILE = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config", "CatchServerMonitorConfig.xml");
            AppServer appServer = new AppServer();
            try
            {
                new CatchServerObj(appServer, new XfrQueue(appServer));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            return 0;
        }
    }
}
