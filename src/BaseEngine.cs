namespace CatchServerObj
{
    /// <summary>
    /// Base class for all kinds of servers
    /// </summary>
    public class BaseEngine
    {
        public BaseEngine()
        {
        }

        /// <summary>
        /// Gets the address of the Catch Server.
        /// </summary>
        /// <returns></returns>
        public string GetAddress()
        {
            return m_address;
        }

        /// <summary>
        /// Asks the engine's threads to end; they see it when they next wake.
        /// </summary>
        public void Stop()
        {
            m_stop = true;
        }

        /// <summary>
        /// Set by derived engines from their constructor arguments; GetAddress returns it unchanged
        /// and it is never assigned here.
        /// </summary>
        protected string m_address;    // Address of the Catch Server
        protected bool m_stop = false;
    }
}
