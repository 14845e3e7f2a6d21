// Stand-in for Aspose.Email's ImapMessageFlags: a small replacement written for this project.
namespace Aspose.Email.Clients.Imap
{
    [Flags]
    public enum ImapMessageFlags
    {
        // The \Seen flag.
        IsRead = 1
    }
}
