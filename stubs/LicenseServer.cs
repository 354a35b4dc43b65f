// Stand-in for the licence server, which is not on these machines: it never finds a licence.
namespace Interop.LicenseServer
{
    public interface ILicenseHandler
    {
        uint LcFindLicense(string feature, int flags);
    }

    public class LicenseHandlerClass : ILicenseHandler
    {
        public uint LcFindLicense(string feature, int flags)
        {
            return 0;
        }
    }
}
