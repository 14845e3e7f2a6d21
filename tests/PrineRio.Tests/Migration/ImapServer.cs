using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace PrineRio.Tests.Migration;

// The tests' Dovecot (tests/PrineRio.Tests/imap/start-dovecot.sh): 127.0.0.1:10143, user test / test.
public static class ImapServer
{
    public const string Host = "127.0.0.1", User = "test", Password = "test", Port = "10143";
    public const string Maildir = "/tmp/prinerio-imap/home/test/Maildir";

    /// <summary>
    /// Opens a new plain, unencrypted connection for each call and disconnects even when the work
    /// throws. Work with no result returns a dummy value (0).
    /// </summary>
    private static T With<T>(Func<ImapClient, T> work)
    {
        using var client = new ImapClient();
        client.Connect(Host, int.Parse(Port), SecureSocketOptions.None);
        client.Authenticate(User, Password);
        try { return work(client); }
        finally { client.Disconnect(true); }
    }

    /// <summary>
    /// INBOX is appended in case the namespace listing leaves it out; DistinctBy drops it if the
    /// listing does include it.
    /// </summary>
    private static IList<IMailFolder> Folders(ImapClient c) => c.GetFolders(c.PersonalNamespaces[0]).Append(c.Inbox).DistinctBy(f => f.FullName).ToList();

    // Deletes every folder but INBOX (deepest first) and every message in INBOX.
    public static void Empty() => With(c =>
    {
        // Deepest first, counted by separators in the full name, so a child folder is deleted
        // before its parent.
        foreach (var folder in Folders(c).Where(f => f != c.Inbox).OrderByDescending(f => f.FullName.Count(ch => ch == f.DirectorySeparator)))
            folder.Delete();
        c.Inbox.Open(FolderAccess.ReadWrite);
        // Flags and expunge only when there is something to delete.
        if (c.Inbox.Count > 0)
        {
            c.Inbox.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true);
            c.Inbox.Expunge();
        }
        return 0;
    });

    // Every folder by full name ('/' between levels) with its messages' subjects, sorted; unread ones end in " (unread)".
    public static Dictionary<string, string[]> Contents() => With(c => Folders(c).ToDictionary(f => f.FullName, f =>
    {
        f.Open(FolderAccess.ReadOnly);
        // Fetch(0, -1) takes every message; an empty folder answers an empty array without
        // fetching.
        return f.Count == 0 ? [] : f.Fetch(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags)
            .Select(m => m.Envelope.Subject + (m.Flags.Value.HasFlag(MessageFlags.Seen) ? "" : " (unread)")).Order().ToArray();
    }));

    // Lets the server refuse (or again take) new messages in INBOX/<name>: the folder's maildir tmp is made read-only for Dovecot.
    public static void Refuse(string name, bool refuse)
    {
        if (refuse)
            With(c => c.Inbox.Create(name, true));
        // Without the write bit Dovecot cannot write into tmp, so appends to that folder fail.
        File.SetUnixFileMode(Path.Combine(Maildir, "INBOX", name, "tmp"), UnixFileMode.UserRead | UnixFileMode.UserExecute | (refuse ? 0 : UnixFileMode.UserWrite));
    }
}
