/*
 * Re-uploads previously failed MAPI messages to an IMAP server, appending each one with retries,
 * bounded parallelism and client replacement. UploadFailedMessages runs up to 20 tasks at a time,
 * and each task calls AppendFailedWithRetryAsync. That method borrows the current shared client
 * through AcquireClient and ReleaseClient, converts and appends the message, and may rotate the
 * client after a count of successful appends. TryReconnectAsync builds a fresh client from the old
 * client's settings and swaps it in under _clientSwapLock; the old client goes into a
 * pending-dispose set and is disposed in ReleaseClient once its in-flight count drops to zero.
 * Folder lookups are cached by path, the cache is cleared whenever the client is swapped, and
 * failures after retries are written to one shared log file under a lock.
 */
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using Aspose.Email.Mapi;
using PrineRio.Helpers;
using PrineRio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MailMessage = Aspose.Email.MailMessage;
using ImapMessageFlags = Aspose.Email.Clients.Imap.ImapMessageFlags;

namespace PrineRio.Helpers
{
    public class FailedImapMigrationHelper : IDisposable
    {
        // --- Quota-friendly rotation state ---
        private int _successSinceLastReconnect = 0;
        private int _rotationGate = 0;                         // interlocked gate: ensures only one rotation at a time
        /// <summary>
        /// Number of appends counted since the last rotation that MaybeRotateClientOnQuotaAsync
        /// needs before it reconnects; hosts containing "gmail" or "google" are never rotated.
        /// </summary>
        private const int RotationThreshold = 1000;
        /// <summary>
        /// The current shared client, replaced in place by TryReconnectAsync and
        /// ForceAbortActiveIo; code that needs one client for a whole operation takes it through
        /// AcquireClient instead of re-reading this field.
        /// </summary>
        public ImapClient _imapClient;
        /// <summary>
        /// Keys are compared case-insensitively, so "Inbox/A" and "INBOX/a" share one entry; every
        /// path prefix walked is cached, and the cache is cleared whenever the client is swapped.
        /// </summary>
        private Dictionary<string, ImapFolderInfo> _folderCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each thread gets its own Random for retry jitter, so parallel appends never share one
        /// instance.
        /// </summary>
        private readonly ThreadLocal<Random> _rng = new(() => new Random());
        /// <summary>
        /// Lets only one TryReconnectAsync run at a time when several appends fail together.
        /// </summary>
        private readonly SemaphoreSlim _reconnectLock = new(1, 1);
        /// <summary>
        /// Guards swaps of _imapClient together with _inflightPerClient and _pendingDispose, so a
        /// count and a swap never interleave.
        /// </summary>
        private readonly object _clientSwapLock = new object();
        /// <summary>
        /// Number of operations currently using each client instance; an entry is removed when its
        /// count drops to zero.
        /// </summary>
        private readonly Dictionary<ImapClient, int> _inflightPerClient = new();
        /// <summary>
        /// Clients that have been replaced but may still be in use; the last ReleaseClient for each
        /// one disposes it.
        /// </summary>
        private readonly HashSet<ImapClient> _pendingDispose = new();
        private readonly object _logLock = new();

        /// <summary>
        /// The given client becomes the initial shared client as is; the Configure methods apply
        /// the settings later.
        /// </summary>
        public FailedImapMigrationHelper(ImapClient imapClient)
        {
            _imapClient = imapClient;
        }

        public void ConfigureImapClientForAsync()
        {
            if (_imapClient == null) return;
            _imapClient.UseMultiConnection = Aspose.Email.Clients.MultiConnectionMode.Disabled;     // keep single command channel for FETCH reliability
            // Up to 20 connections, lowered to 4 for any host whose name contains "aol".
            _imapClient.ConnectionsQuantity = 20;
            // A failure reading the host is ignored, so the timeout below is still applied.
            try
            {
                var host = _imapClient.Host;
                if (!string.IsNullOrWhiteSpace(host) && host.IndexOf("aol", StringComparison.OrdinalIgnoreCase) >= 0)
                    _imapClient.ConnectionsQuantity = Math.Min(_imapClient.ConnectionsQuantity, 4); // AOL per-IP guard
            }
            catch { }
            // Raises the timeout to at least 120000 ms and never lowers a larger value.
            if (_imapClient.Timeout < 120000) _imapClient.Timeout = 120000;                 // 2 Mins SLA
        }
        /// <summary>
        /// Applies the same settings to a client passed in; UploadFailedMessages calls this with
        /// the shared client before a batch starts.
        /// </summary>
        public void ConfigureFailedImapClientForAsync(ImapClient imapClient)
        {
            if (imapClient == null) return;
            imapClient.UseMultiConnection = Aspose.Email.Clients.MultiConnectionMode.Disabled;     // keep single command channel for FETCH reliability
            imapClient.ConnectionsQuantity = 20;
            try
            {
                var host = imapClient.Host;
                if (!string.IsNullOrWhiteSpace(host) && host.IndexOf("aol", StringComparison.OrdinalIgnoreCase) >= 0)
                    imapClient.ConnectionsQuantity = Math.Min(imapClient.ConnectionsQuantity, 4); // AOL per-IP guard
            }
            catch { }
            if (imapClient.Timeout < 120000) imapClient.Timeout = 120000;                 // 2 Mins SLA
        }
        /// <summary>
        /// Walks the path one segment at a time: for "A/B/C" it checks "A", then "A/B", then
        /// "A/B/C", creates any level that GetFolderInfo returns null for, caches each level, and
        /// returns the info for the last one.
        /// </summary>
        public ImapFolderInfo EnsureFolderExists(string fullPath)
        {
            // A full-path hit skips the walk and makes no server round trip.
            if (_folderCache.TryGetValue(fullPath, out var cachedFolder))
                return cachedFolder;

            var parts = fullPath.Split('/');
            string currentPath = "";
            ImapFolderInfo folderInfo = null;

            foreach (var part in parts)
            {
                currentPath = string.IsNullOrEmpty(currentPath) ? part : $"{currentPath}/{part}";
                if (!_folderCache.TryGetValue(currentPath, out folderInfo))
                {
                    folderInfo = _imapClient.GetFolderInfo(currentPath);
                    if (folderInfo == null)
                    {
                        // Creating a folder returns no folder info, so the folder is queried again
                        // after it is created.
                        _imapClient.CreateFolder(currentPath);
                        folderInfo = _imapClient.GetFolderInfo(currentPath);
                    }
                    _folderCache[currentPath] = folderInfo;
                }
            }

            return folderInfo;
        }

        /// <summary>
        /// Async counterpart of EnsureFolderExists; it checks the token before each segment, so a
        /// cancelled walk can leave the parent levels created and cached.
        /// </summary>
        public async Task<ImapFolderInfo> EnsureFolderExistsAsync(string fullPath, CancellationToken token)
        {
            if (_folderCache.TryGetValue(fullPath, out var cachedFolder))
                return cachedFolder;

            var parts = fullPath.Split('/');
            string currentPath = "";
            ImapFolderInfo folderInfo = null;

            foreach (var part in parts)
            {
                token.ThrowIfCancellationRequested();
                currentPath = string.IsNullOrEmpty(currentPath) ? part : $"{currentPath}/{part}";
                if (!_folderCache.TryGetValue(currentPath, out folderInfo))
                {
                    folderInfo = await _imapClient.GetFolderInfoAsync(currentPath, token);
                    if (folderInfo == null)
                    {
                        await _imapClient.CreateFolderAsync(currentPath, token);
                        folderInfo = await _imapClient.GetFolderInfoAsync(currentPath, token);
                    }
                    _folderCache[currentPath] = folderInfo;
                }
            }

            return folderInfo;
        }
        /// <summary>
        /// Ensures a single fixed top-level folder exists, which takes one cache entry after the
        /// first call.
        /// </summary>
        public ImapFolderInfo CreateCustomFolder()
        {
            return EnsureFolderExists("NordeLix");
        }
        public Task<ImapFolderInfo> CreateCustomFolderAsync(CancellationToken token)
        {
            return EnsureFolderExistsAsync("NordeLix", token);
        }
        public void ClearFolderCache()
        {
            _folderCache.Clear();
        }
        /// <summary>
        /// Replaces the shared client with a bare one (1 s timeout, one connection, no host or
        /// credentials copied) and disposes the old client at once, even if appends are still using
        /// it.
        /// </summary>
        public void ForceAbortActiveIo()
        {
            ImapClient old = null;
            try
            {
                lock (_clientSwapLock)
                {
                    old = _imapClient;
                    _imapClient = new ImapClient
                    {
                        Timeout = 1000,
                        UseMultiConnection = Aspose.Email.Clients.MultiConnectionMode.Disabled,
                        ConnectionsQuantity = 1
                    };

                    // Removing the old client from both collections makes a later ReleaseClient
                    // for it do nothing, because it has already been disposed below.
                    _pendingDispose.Remove(old);
                    _inflightPerClient.Remove(old);
                }
            }
            catch { }

            // Disposal runs outside the lock so a slow teardown does not block AcquireClient or
            // ReleaseClient.
            try { old?.Dispose(); } catch { }
            ClearFolderCache();
        }

        /// <summary>
        /// Returns true once the append succeeds and false after three failed attempts or any
        /// non-transient error; cancellation of the caller's token is rethrown. The attempt counter
        /// is shared by the timeout branch and the transient branch, so both together allow three
        /// attempts.
        /// </summary>
        public async Task<bool> AppendFailedWithRetryAsync(MapiMessage message, string entryId, string folderName, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            int attempt = 0;
            int delay = 2000;

            while (true)
            {
                // Per-attempt budget is the client timeout plus 5 s, clamped to 60–240 s: a 120000
                // ms timeout gives 125000, a 300000 ms timeout gives 240000, and a null client or
                // a zero timeout gives 125000.
                int perAttemptMs = Math.Clamp((_imapClient?.Timeout > 0 ? _imapClient.Timeout : 120_000) + 5_000, 60_000, 240_000);
                // The linked source cancels when either the caller's token or the per-attempt
                // timer fires, and the catch filters below use this to tell the two apart.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                attemptCts.CancelAfter(perAttemptMs);
                // The client is taken fresh on every attempt, so a retry after a reconnect uses
                // the new client; the finally block releases it.
                ImapClient client = AcquireClient();
                try
                {
                    attemptCts.Token.ThrowIfCancellationRequested();
                    MailMessage mailMessage = message.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions());
                    string uniqueId = await client.AppendMessageAsync(folderName, mailMessage, attemptCts.Token);

                    // An appended message may arrive marked read, so the read flag is removed by
                    // its unique id when the source message was unread; a failure here does not
                    // fail the append.
                    if (!message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ))
                    {
                        try { await client.RemoveMessageFlagsAsync(uniqueId, ImapMessageFlags.IsRead, attemptCts.Token); } catch { }
                    }
                    int current = Interlocked.Increment(ref _successSinceLastReconnect);
                    // Rotation gets the caller's token rather than the attempt token, so the
                    // attempt timer cannot cancel a reconnect.
                    await MaybeRotateClientOnQuotaAsync(token, current);
                    return true;
                }
                catch (OperationCanceledException ex) when (attemptCts.IsCancellationRequested && !token.IsCancellationRequested)
                {
                    // Only the per-attempt timer fired, so the client is replaced and the loop
                    // retries at once, with no backoff delay.
                    await TryReconnectAsync(token);
                    if (++attempt >= 3)
                    {
                        LogFailure(history.LogFilePath, folderName, message.Subject, ex.Message);
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by the caller propagates unchanged.
                    throw;
                }
                catch (Exception ex) when (IsTransientImapError(ex))
                {
                    attempt++;
                    string exMsg = ex.Message?.ToLowerInvariant() ?? string.Empty;
                    // Only messages that show a dropped connection trigger a reconnect; other
                    // transient errors retry on the same client.
                    if (exMsg.Contains("an existing connection was forcibly closed by the remote host.") ||
                        exMsg.Contains("bye") ||
                        exMsg.Contains("logging out") ||
                        exMsg.Contains("connection closed"))
                    {
                        await TryReconnectAsync(token);
                    }

                    if (attempt >= 3)
                    {
                        LogFailure(history.LogFilePath, folderName, message.Subject, ex.Message ?? "Unknown");
                        return false;
                    }
                    // Backoff example: the first retry waits 2000 ms plus 250–999 ms of jitter,
                    // plus 2000 ms more when the message mentions "bye" or "logging out"; delay
                    // then doubles to 4000 ms and is capped at 30000 ms, with each wait capped at
                    // 60000 ms.
                    int extraBackoff = (exMsg.Contains("bye") || exMsg.Contains("logging out")) ? 2000 : 0;
                    int jitter = _rng.Value.Next(250, 1000);
                    await Task.Delay(Math.Min(delay + jitter + extraBackoff, 60000), token);
                    delay = Math.Min(delay * 2, 30000);
                    continue;
                }
                catch (Exception ex)
                {
                    // A non-transient error is logged and not retried.
                    LogFailure(history.LogFilePath, folderName, message.Subject, ex.Message ?? "Unknown");
                    return false;
                }
                finally
                {
                    // Runs on every exit, including continue, so each attempt releases exactly the
                    // client it acquired.
                    ReleaseClient(client);
                }
            }
        }

        // Parallel appends share one log file: one failure line at a time.
        private void LogFailure(string logFilePath, string folderName, string subject, string error)
        {
            lock (_logLock)
            {
                // Opens the file in append mode for each line, creating it if it does not exist.
                using var writer = new StreamWriter(logFilePath, true);
                writer.WriteLine($"{DateTime.Now} :: Folder: {folderName}, Message '{subject}' failed. Error: {error}");
            }
        }

        /// <summary>
        /// Returns the counts of appended and failed messages in the batch; a task that throws,
        /// such as on caller cancellation, makes the final WhenAll throw instead of returning
        /// counts.
        /// </summary>
        public async Task<(int Success, int Failed)> UploadFailedMessages(List<(MapiMessage message, string entryId)> batch, string folderName, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0;
            token.ThrowIfCancellationRequested();
            ConfigureFailedImapClientForAsync(_imapClient);
            // Evaluates to 20, the number of appends allowed at once.
            int concurrency = Math.Max(1, 20);
            using var semaphore = new SemaphoreSlim(concurrency, concurrency);
            var tasks = new List<Task>();
            foreach (var (message, entryId) in batch)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // A slot is taken before each task is started, so the loop itself pauses while
                    // 20 appends are running.
                    await semaphore.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    await Task.WhenAll(tasks).ContinueWith(_ => { }); // the started tasks end before the semaphore is disposed
                    throw;
                }

                // Tasks start with CancellationToken.None so a started task always runs its
                // finally block; cancellation reaches the task through the token given to
                // AppendFailedWithRetryAsync.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // On success the entry is marked with "S", the shared counters are bumped,
                        // and history's counter is changed under a lock on the history object
                        // because tasks run in parallel.
                        if (await AppendFailedWithRetryAsync(message, entryId, folderName, history, tracker, token))
                        {
                            tracker.MarkAsProcessed(entryId, "S");
                            Interlocked.Increment(ref success);
                            lock (history) history.RetryFailedCount++;
                            tracker.ClearFailedMessagesAfterSuccess(entryId);
                        }
                        else
                        {
                            Interlocked.Increment(ref failed);
                        }
                    }
                    finally
                    {
                        // The slot is released even when the append throws, so the semaphore never
                        // loses capacity.
                        semaphore.Release();
                    }
                }, CancellationToken.None));
            }
            await Task.WhenAll(tasks);
            return (success, failed);
        }

        /// <summary>
        /// Treats timeout and IO exceptions, an inner SocketException with one of the listed codes,
        /// or a message containing one of the substrings below as worth retrying.
        /// </summary>
        private bool IsTransientImapError(Exception ex)
        {
            if (ex is TimeoutException) return true;
            if (ex is IOException) return true;
            if (ex.InnerException is SocketException sockEx)
            {
                switch (sockEx.SocketErrorCode)
                {
                    case SocketError.Interrupted:
                    case SocketError.TooManyOpenSockets:
                    case SocketError.WouldBlock:
                    case SocketError.InProgress:
                    case SocketError.AlreadyInProgress:
                    case SocketError.AddressAlreadyInUse:
                    case SocketError.AddressNotAvailable:
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.Shutdown:
                    case SocketError.TimedOut:
                    case SocketError.ConnectionRefused:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                    case SocketError.TryAgain:
                        return true;
                }
            }
            var msg = ex.Message?.ToLowerInvariant() ?? "";
            if (msg.Contains("timeout"))
                return true;
            if (msg.Contains("connection closed"))
                return true;
            if (msg.Contains("server not available"))
                return true;
            if (msg.Contains("try again later"))
                return true;
            // The bare "connect" test matches any message containing that substring, such as
            // "connection" or "disconnected".
            if (msg.Contains("connectfailure") || msg.Contains("connect failure") ||
               msg.Contains("connection refused") || msg.Contains("connect"))
                return true;
            if (msg.Contains("an existing connection was forcibly closed by the remote host.") || msg.Contains("bye") || msg.Contains("logging out") || msg.Contains("reset by peer") || msg.Contains("broken pipe"))
                return true;
            return false;
        }

        /// <summary>
        /// Returns true once a new client has been swapped in and false if building it fails; the
        /// warm-up errors and the delay cancellation are swallowed and do not affect the result.
        /// </summary>
        private async Task<bool> TryReconnectAsync(CancellationToken token)
        {
            if (_imapClient == null) return false;
            // Cancellation while waiting for the lock throws to the caller instead of returning
            // false.
            await _reconnectLock.WaitAsync(token);
            try
            {
                ImapClient old;
                string host;
                int port;
                string user;
                string pass;
                SecurityOptions sec;
                MultiConnectionMode multi;
                int conns;
                int timeout;
                // Settings are read under the swap lock so they come from one consistent client
                // instance.
                lock (_clientSwapLock)
                {
                    old = _imapClient;
                    host = old.Host;
                    port = old.Port;
                    user = old.Username;
                    pass = old.Password;
                    sec = old.SecurityOptions;
                    multi = old.UseMultiConnection;
                    conns = old.ConnectionsQuantity;
                    timeout = old.Timeout;
                }
                ImapClient client;
                // The credentialed constructor is used when either the username or the password is
                // non-blank.
                if (!string.IsNullOrWhiteSpace(user) || !string.IsNullOrWhiteSpace(pass))
                    client = new ImapClient(host, port, user, pass);     // credentialed ctor
                else
                {
                    client = new ImapClient();
                    client.Host = host; client.Port = port;
                }
                client.SecurityOptions = sec;
                client.UseMultiConnection = multi;
                client.ConnectionsQuantity = conns;
                client.Timeout = timeout;
                lock (_clientSwapLock)
                {
                    // The old client is not disposed here because appends may still hold it; the
                    // last ReleaseClient for it disposes it.
                    _pendingDispose.Add(old);        // mark old for disposal after use ends
                    _imapClient = client;                       // switch all callers, immediately
                    // A zero entry is seeded so that counting for the new client starts from a
                    // known value.
                    if (!_inflightPerClient.ContainsKey(client))
                        _inflightPerClient[client] = 0;
                }
                ClearFolderCache();
                // Runs after the swap, so the settings are applied to the new client.
                ConfigureImapClientForAsync();
                try { await Task.Delay(1500, token); } catch { }
                // A synchronous INBOX lookup warms up the new client; a failure is ignored and the
                // method still returns true.
                try { _imapClient.GetFolderInfo("INBOX"); } catch { /* harmless */ }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _reconnectLock.Release();
            }
        }
        /// <summary>
        /// currentCount is the success count just returned by Interlocked.Increment, so the append
        /// that brings the count to 1000 triggers the rotation.
        /// </summary>
        private async Task MaybeRotateClientOnQuotaAsync(CancellationToken token, int currentCount)
        {
            var client = _imapClient;
            if (client == null)
                return;
            string host = client.Host ?? string.Empty;

            if (host.IndexOf("gmail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                host.IndexOf("google", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            // CompareExchange lets one caller through; other callers at or past the threshold skip
            // the rotation while it runs.
            if (currentCount >= RotationThreshold &&
                Interlocked.CompareExchange(ref _rotationGate, 1, 0) == 0)
            {
                try
                {
                    await TryReconnectAsync(token);
                }
                finally
                {
                    // The counter is reset even when the reconnect fails, so the next rotation
                    // attempt comes after another 1000 appends.
                    Interlocked.Exchange(ref _successSinceLastReconnect, 0);
                    Volatile.Write(ref _rotationGate, 0);
                }
            }
        }

        /// <summary>
        /// Returns the current client and records one more user of it, so a swap cannot lead to its
        /// disposal until the matching ReleaseClient.
        /// </summary>
        private ImapClient AcquireClient()
        {
            lock (_clientSwapLock)
            {
                var c = _imapClient;
                if (_inflightPerClient.TryGetValue(c, out var count)) _inflightPerClient[c] = count + 1;
                else _inflightPerClient[c] = 1;
                return c;
            }
        }
        /// <summary>
        /// Decrements the client's count; at zero the entry is dropped and the client is disposed
        /// if it was marked pending.
        /// </summary>
        private void ReleaseClient(ImapClient client)
        {
            lock (_clientSwapLock)
            {
                if (_inflightPerClient.TryGetValue(client, out var count))
                {
                    if (count <= 1)
                    {
                        _inflightPerClient.Remove(client);
                        if (_pendingDispose.Remove(client))
                        {
                            try { client.Dispose(); } catch { }
                        }
                    }
                    else
                    {
                        _inflightPerClient[client] = count - 1;
                    }
                }
                else
                {
                    // A client with no count entry, such as one already dropped by
                    // ForceAbortActiveIo, is disposed only if it is still marked pending.
                    if (_pendingDispose.Remove(client))
                    {
                        try { client.Dispose(); } catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Disposes pending clients and the current client and discards the in-flight counts
        /// without waiting for users to finish.
        /// </summary>
        public void Dispose()
        {
            _folderCache.Clear();
            _inflightPerClient.Clear();
            foreach (var client in _pendingDispose) { try { client.Dispose(); } catch { } }
            _pendingDispose.Clear();
            _reconnectLock?.Dispose();
            _imapClient?.Dispose();
        }

        /// <summary>
        /// Selects the folder on a pinned client, so a concurrent swap cannot dispose it
        /// mid-command.
        /// </summary>
        public async Task SelectFolderSafeAsync(string name, CancellationToken token)
        {
            var client = AcquireClient();
            try { await client.SelectFolderAsync(name, token); }
            finally { ReleaseClient(client); }
        }
        /// <summary>
        /// The count keeps the current client from being disposed by ReleaseClient during the walk;
        /// EnsureFolderExists itself reads _imapClient on each lookup.
        /// </summary>
        public ImapFolderInfo EnsureFolderExistsSafe(string fullPath)
        {
            var client = AcquireClient();
            try { return EnsureFolderExists(fullPath); }
            finally { ReleaseClient(client); }
        }
    }
}
