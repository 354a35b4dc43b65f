// Stand-in for the media server's application server, the host that loads CatchServerObj; it is not
// on these machines. It hands out one console log and one in-memory media store.
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.AppServer
{
    public interface IAppServer
    {
        IAppServerLog CreateLog(string name);
        IMediaMgr CreateMediaMgr(string name);
    }

    public class AppServer : IAppServer
    {
        private ConsoleLog m_log = new ConsoleLog();
        private MediaStore m_mediaStore = new MediaStore();

        public IAppServerLog CreateLog(string name)
        {
            return m_log;
        }

        public IMediaMgr CreateMediaMgr(string name)
        {
            return m_mediaStore;
        }

        public ConsoleLog GetLog()
        {
            return m_log;
        }

        public MediaStore GetMediaStore()
        {
            return m_mediaStore;
        }
    }
}
