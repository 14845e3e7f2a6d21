// A small stand-in for the TreeksLicensingLibrary2 licensing library's hardware id, written for this project.
using System.Security.Cryptography;
using System.Text;

namespace TreeksLicensingLibrary2
{
    public class HardwareID
    {
        public string ActualHardwareID { get; } = ReadMachineId();

        private static string ReadMachineId()
        {
            const string machineIdFile = "/etc/machine-id";
            if (File.Exists(machineIdFile))
            {
                var id = File.ReadAllText(machineIdFile).Trim();
                if (id.Length > 0)
                    return id;
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }
    }
}
