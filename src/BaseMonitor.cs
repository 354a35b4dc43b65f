/*
 * Base class for catch server monitors. It holds the server address and a stop flag that
 * StopMonitoring sets and IsStopped reports. Its virtual members return neutral defaults that
 * subclasses replace: alive, empty asset XML and an empty system type.
 */
namespace CatchServerObj
{
    /// <summary>
    /// A Base class for all server monitors.
    /// </summary>
    internal class BaseMonitor
    {
        protected string m_address = null;
        protected bool m_stop = false;

        public BaseMonitor()
        {
            m_stop = false;
        }

        public BaseMonitor(string address, string sysType)
        {
            m_address = address;
            m_stop = false;
        }
        public bool IsStopped()
        {
            return m_stop;
        }

        public void StopMonitoring()
        {
            m_stop = true;
        }

        public virtual string GetCatchServerAddress()
        {
            return m_address;
        }

        public virtual bool IsAlive()
        {
            return true;
        }

        public virtual void EnumerateAssets(out string assetsXml)
        {
            assetsXml = "";
        }

        public virtual void GetAssetXml(string isci, out string assetXml)
        {
            assetXml = "";
        }

        public virtual string GetAddress()
        {
            return m_address;
        }

        /// <summary>
        /// UpdateFromCnfgFileProc compares this value with the configured type, so a monitor that
        /// keeps this empty default never matches its configuration entry.
        /// </summary>
        public virtual string GetSysType()
        {
            return "";
        }
    }
}
