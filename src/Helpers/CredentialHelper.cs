/*
 * Stores, loads and deletes a username/password pair through the CredentialManagement library.
 * Each entry is keyed by a target built from the username with a fixed application prefix, so
 * every call for the same username addresses the same stored entry.
 */
using CredentialManagement;

namespace PrineRio.Helpers
{
    public static class CredentialHelper
    {
        private static string GetCredentialTarget(string username) => "PrineRio:" + username;

        public static void SaveCredential(string username, string password)
        {
            var credential = new Credential
            {
                Target = GetCredentialTarget(username),
                Username = username,
                Password = password,
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer
            };
            credential.Save();
        }

        public static (string Username, string Password)? GetCredential(string username)
        {
            var credential = new Credential { Target = GetCredentialTarget(username) };
            // Load reports false when nothing is stored under the target, and the method then
            // returns null rather than empty strings.
            if (credential.Load())
                return (credential.Username, credential.Password);
            return null;
        }

        public static void DeleteCredential(string username)
        {
            var credential = new Credential { Target = GetCredentialTarget(username) };
            credential.Delete();
        }
    }
}
