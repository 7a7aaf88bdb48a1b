// Stand-in for the licence component (a COM class on Windows, CLSID
// A5EF13B3-FE8D-4D37-A495-DFF3915C4416), which is not to be had here. It has only the members
// that the admin program and the service call, and it always refuses: no key is valid,
// activation, refresh and SPLA submission fail with an ErrorReason, every flag is false and
// every count 0.
using System.Runtime.InteropServices;

namespace ElvoTra
{
    [ComVisible(true)]
    [Guid("A5EF13B3-FE8D-4D37-A495-DFF3915C4416")]
    public class Licensing
    {
        private const string Refused = "The licensing server is not available.";

        public Licensing()
        {
            ErrorReason = "";
        }

        public string ErrorReason { get; private set; }
        public bool IsDemoLicense { get { return false; } }
        public bool IsDemoExpired { get { return false; } }
        public bool IsLocallyActivated { get { return false; } }
        public bool IsMigrationEnabled { get { return false; } }
        public int DemoExpiredRemainingDays { get { return 0; } }
        public int ExchangeMailboxes { get { return 0; } }

        public bool CheckLicenseKey(string installGuid)
        {
            return false;
        }

        public string GetLicenseKey(string installGuid)
        {
            return "";
        }

        public bool SetLicenseKey(string installGuid, string host, string key, string reserved)
        {
            ErrorReason = Refused;
            return false;
        }

        public bool RefreshLicenseKey(string installGuid)
        {
            ErrorReason = Refused;
            return false;
        }

        public int SubmitSPLA(string installGuid, string xml, string product)
        {
            ErrorReason = Refused;
            return 0;
        }
    }
}
