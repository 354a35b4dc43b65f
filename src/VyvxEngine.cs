namespace CatchServerObj
{
	/// <summary>
	/// The manager argument is not stored, and Initialize does nothing.
	/// </summary>
	public class VyvxEngine:BaseEngine
	{
        public VyvxEngine(CatchServerObj manager, string address)
        {
            m_address = address;
        }

        public void Initialize()
        {
        }
    }
}
