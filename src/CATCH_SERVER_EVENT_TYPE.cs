/*
 * Lists catch-server event kinds: asset creation, and servers coming up, going down, added or
 * removed.
 */
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;

namespace CatchServerObj
{
    public enum CATCH_SERVER_EVENT_TYPE
    {
        NONE = 0,
        ASSET_CREATE = 1,
        SERVER_UP = 2,
        SERVER_DOWN = 3,
        SERVER_ADDED = 4,
        SERVER_REMOVED = 5
    }
}
