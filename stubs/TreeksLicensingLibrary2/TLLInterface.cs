// A small stand-in for the TreeksLicensingLibrary2 licensing library, written for this project.
// It never grants a licence: every activation is refused and the licence state is always unlicensed.
namespace TreeksLicensingLibrary2.EasyIntegration
{
    public class TLLInterface
    {
        private const string Refusal = "The licence server refused the activation.";

        public TLLInterface()
        {
        }

        public bool IsLicensed(byte[] initChunk) => false;

        public string ActivateSerial(string serial, string a, string b, string c) => Refusal;

        public string ActivateTrial(string x) => Refusal;

        public string ActivateOffline(string licenseKey) => Refusal;
    }
}
