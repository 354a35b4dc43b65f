/*
 * Vyvx monitor that reports the inherited address field and the Vyvx system-type constant.
 */
namespace CatchServerObj
{
	internal class VyvxMonitor: BaseMonitor
	{
		public VyvxMonitor()
		{
		}

        public override string GetAddress()
        {
            return m_address;
        }

        public override string GetSysType()
        {
            return Utils.VYVX_SYSTEM;
        }
	}
}
