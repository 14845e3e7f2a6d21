// A small stand-in for the CredentialManagement library (Windows Credential Manager), written for this project.
// Entries are kept in a JSON file in the user's application-data folder.
using System.Text.Json;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic
    }

    public enum PersistanceType
    {
        LocalComputer
    }

    public class Credential
    {
        private static readonly string StoreFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CredentialManagement", "credentials.json");

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }

        private class Entry
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private static Dictionary<string, Entry> ReadStore()
        {
            if (!File.Exists(StoreFile))
                return new Dictionary<string, Entry>();
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StoreFile)) ?? new Dictionary<string, Entry>();
        }

        private static void WriteStore(Dictionary<string, Entry> store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllText(StoreFile, JsonSerializer.Serialize(store));
        }

        public bool Save()
        {
            var store = ReadStore();
            // Only the user name and password are kept for each target; Type and PersistanceType
            // are ignored here, whereas the real library passes them to Windows Credential
            // Manager.
            store[Target] = new Entry { Username = Username, Password = Password };
            WriteStore(store);
            return true;
        }

        public bool Load()
        {
            if (!ReadStore().TryGetValue(Target, out var entry))
                return false;
            Username = entry.Username;
            Password = entry.Password;
            return true;
        }

        public bool Delete()
        {
            var store = ReadStore();
            if (!store.Remove(Target))
                return false;
            WriteStore(store);
            return true;
        }
    }
}
