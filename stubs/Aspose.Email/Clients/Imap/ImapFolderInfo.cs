// Stand-in for Aspose.Email's ImapFolderInfo: a small replacement written for this project.
namespace Aspose.Email.Clients.Imap
{
    public class ImapFolderInfo
    {
        internal ImapFolderInfo(string name) => Name = name;

        // The full name the caller asked for, levels separated by '/'.
        public string Name { get; }
    }
}
