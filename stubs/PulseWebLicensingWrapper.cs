// Stand-in for the licence service, which is another program: it always refuses.
// The key counts as expired and no trial runs; no key, setting or date changes that.
namespace B3.LiveHelpServerKit
{
    public class PulseWebLicensingWrapper
    {
        public static PulseWebLicensingWrapper CreateController(bool web)
        {
            return new PulseWebLicensingWrapper();
        }

        public bool IsKeyExpired()
        {
            return true;
        }

        public bool IsInTrial()
        {
            return false;
        }
    }
}
