// Stand-in for Aspose.Email's ImapClient: a small replacement written for this project, handing the work to MailKit.
// It connects and logs in on first use, keeps one connection and runs one command at a time.
using MailKit;
using MailKit.Security;
using MkImapClient = MailKit.Net.Imap.ImapClient;

namespace Aspose.Email.Clients.Imap
{
    public class ImapClient : IDisposable
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private MkImapClient _client;
        private IMailFolder _selected;
        private string _selectedName;
        private string _lastAppendName;
        private int _timeout = 120000;

        public ImapClient() { }

        public ImapClient(string host, int port, string username, string password)
        {
            Host = host;
            Port = port;
            Username = username;
            Password = password;
        }

        public string Host { get; set; }
        public int Port { get; set; } = 993;
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Not read here: the connection always uses MailKit's Auto mode, whereas Aspose.Email
        /// applies the chosen security option.
        /// </summary>
        public SecurityOptions SecurityOptions { get; set; }
        /// <summary>
        /// Together with ConnectionsQuantity, this is stored only. Every command here shares one
        /// connection, while Aspose.Email's multi-connection mode can open several.
        /// </summary>
        public MultiConnectionMode UseMultiConnection { get; set; }
        public int ConnectionsQuantity { get; set; } = 1;

        // Milliseconds.
        public int Timeout
        {
            get => _timeout;
            set
            {
                _timeout = value;
                if (_client != null) _client.Timeout = value;
            }
        }

        public bool ValidateCredentials()
        {
            try
            {
                return Run((c, t) => Task.FromResult(true), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (AuthenticationException)
            {
                return false;
            }
        }

        public ImapFolderInfo GetFolderInfo(string name) => Task.Run(() => GetFolderInfoAsync(name, CancellationToken.None)).GetAwaiter().GetResult();

        public Task<ImapFolderInfo> GetFolderInfoAsync(string name, CancellationToken token) => Run(async (c, t) =>
        {
            try
            {
                await FindAsync(c, name, t);
                return new ImapFolderInfo(name);
            }
            catch (FolderNotFoundException)
            {
                return null;
            }
        }, token);

        public void CreateFolder(string name) => Task.Run(() => CreateFolderAsync(name, CancellationToken.None)).GetAwaiter().GetResult();

        public Task CreateFolderAsync(string name, CancellationToken token) => Run(async (c, t) =>
        {
            var slash = name.LastIndexOf('/');
            var parent = slash < 0 ? c.GetFolder(c.PersonalNamespaces[0]) : await FindAsync(c, name[..slash], t);
            await parent.CreateAsync(name[(slash + 1)..], true, t);
            return true;
        }, token);

        public Task SelectFolderAsync(string name, CancellationToken token) => Run(async (c, t) =>
        {
            var folder = await FindAsync(c, name, t);
            await folder.OpenAsync(FolderAccess.ReadWrite, t);
            _selected = folder;
            _selectedName = name;
            return true;
        }, token);

        // Appends with \Seen set; returns the new message's UID.
        public Task<string> AppendMessageAsync(string folderName, MailMessage message, CancellationToken token) => Run(async (c, t) =>
        {
            var folder = await FindAsync(c, folderName, t);
            var request = new AppendRequest(message.Mime, MessageFlags.Seen, message.Mime.Date);
            var uid = await folder.AppendAsync(request, t);
            _lastAppendName = folderName;
            return uid?.Id.ToString();
        }, token);

        // Works in the folder selected by SelectFolderAsync (or, on a fresh client, the one last appended to).
        public Task RemoveMessageFlagsAsync(string uid, ImapMessageFlags flags, CancellationToken token) => Run(async (c, t) =>
        {
            if (_selected == null || !_selected.IsOpen)
            {
                _selected = await FindAsync(c, _selectedName ?? _lastAppendName, t);
                await _selected.OpenAsync(FolderAccess.ReadWrite, t);
            }
            // Only the read flag is acted on, and any other flags passed in are ignored, unlike
            // Aspose.Email, which removes each flag it is given.
            if (flags.HasFlag(ImapMessageFlags.IsRead))
                await _selected.RemoveFlagsAsync(new UniqueId(uint.Parse(uid)), MessageFlags.Seen, true, t);
            return true;
        }, token);

        public void Dispose()
        {
            var client = _client;
            _client = null;
            if (client == null) return;
            if (_gate.Wait(0))
            {
                try { if (client.IsConnected) client.Disconnect(true); } catch { }
                finally { _gate.Release(); }
            }
            client.Dispose();
        }

        // Runs one command at a time on the one connection, connecting and logging in first when needed.
        private async Task<T> Run<T>(Func<MkImapClient, CancellationToken, Task<T>> command, CancellationToken token)
        {
            await _gate.WaitAsync(token);
            try
            {
                if (_client == null || !_client.IsConnected || !_client.IsAuthenticated)
                {
                    _client?.Dispose();
                    _client = null;
                    _selected = null;
                    var client = new MkImapClient { Timeout = _timeout };
                    try
                    {
                        // Auto: TLS on 993, STARTTLS when the server offers it.
                        await client.ConnectAsync(Host, Port, SecureSocketOptions.Auto, token);
                        await client.AuthenticateAsync(Username ?? "", Password ?? "", token);
                    }
                    catch
                    {
                        client.Dispose();
                        throw;
                    }
                    _client = client;
                }
                return await command(_client, token);
            }
            finally
            {
                _gate.Release();
            }
        }

        // Finds a folder by a name with '/' between levels; "Inbox" (any case) is the server's INBOX.
        private static Task<IMailFolder> FindAsync(MkImapClient c, string name, CancellationToken token)
        {
            var ns = c.PersonalNamespaces[0];
            var parts = name.Split('/');
            var first = string.Equals(parts[0], "INBOX", StringComparison.OrdinalIgnoreCase)
                ? c.Inbox.FullName
                : (ns.Path.Length > 0 ? ns.Path.TrimEnd(ns.DirectorySeparator) + ns.DirectorySeparator : "") + parts[0];
            var fullName = string.Join(ns.DirectorySeparator, parts.Skip(1).Prepend(first));
            return c.GetFolderAsync(fullName, token);
        }
    }
}
