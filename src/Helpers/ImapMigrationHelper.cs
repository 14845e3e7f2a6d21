/*
 * Uploads MAPI messages to an IMAP server through Aspose.Email, creating destination folders on
 * demand and retrying failed appends. UploadMessages runs one task per message with at most 20
 * running at once, and each task calls AppendWithRetryAsync, then records the outcome in the
 * tracker and the progress on the UI thread. Each append attempt pins the current client with
 * AcquireClient and unpins it with ReleaseClient, and the in-flight counts let TryReconnectAsync
 * replace _imapClient while older attempts still use the previous client. A replaced client goes
 * into _pendingDispose and is disposed when its last attempt releases it. Client swaps and both
 * tracking tables are guarded by _clientSwapLock, and the folder cache is cleared on every swap.
 */
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using Aspose.Email.Mapi;
using PrineRio.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace PrineRio.Helpers
{
    public class ImapMigrationHelper : IDisposable
    {
        /// <summary>
        /// The current client, replaced by TryReconnectAsync and ForceAbortActiveIo under
        /// _clientSwapLock; per-attempt code works on the reference returned by AcquireClient
        /// rather than rereading this field.
        /// </summary>
        private ImapClient _imapClient;
        /// <summary>
        /// Maps slash-separated folder paths to folder info, ignoring case, so "Inbox/A" and
        /// "INBOX/a" share one entry; filled by the EnsureFolderExists methods.
        /// </summary>
        private Dictionary<string, ImapFolderInfo> _folderCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One Random per thread, because parallel append tasks draw retry jitter at the same time.
        /// </summary>
        private readonly ThreadLocal<Random> _rng = new(() => new Random());
        /// <summary>
        /// Successful appends since the last rotation; incremented with Interlocked and reset to 0
        /// after each rotation attempt.
        /// </summary>
        private int _successSinceLastReconnect;
        /// <summary>
        /// 0 means idle and 1 means a rotation is running; it is taken with a compare-exchange from
        /// 0 to 1.
        /// </summary>
        private int _rotationGate;                     // gate to avoid concurrent rotations
        /// <summary>
        /// With a value of 1000, the success that brings the counter to 1000 or more triggers a
        /// client rotation.
        /// </summary>
        private const int RotationThreshold = 1000;
        /// <summary>
        /// Lets only one TryReconnectAsync build and publish a client at a time.
        /// </summary>
        private readonly SemaphoreSlim _reconnectLock = new(1, 1);
        private readonly object _clientSwapLock = new();
        /// <summary>
        /// Number of append attempts currently holding each client; an entry is removed when its
        /// count drops to zero.
        /// </summary>
        private readonly Dictionary<ImapClient, int> _inflightPerClient = new();
        /// <summary>
        /// Clients that were replaced while attempts may still hold them; ReleaseClient or Dispose
        /// disposes them later.
        /// </summary>
        private readonly HashSet<ImapClient> _pendingDispose = new();
        /// <summary>
        /// Serializes writes from parallel appends to the shared failure log.
        /// </summary>
        private readonly object _logLock = new();

        public ImapMigrationHelper(ImapClient imapClient)
        {
            _imapClient = imapClient;
        }

        public void ConfigureImapClientForAsync()
        {
            // Returns without changes when there is no client.
            if (_imapClient is null) return;

            // Disable multi-connection mode to avoid server session isolation (e.g., AOL)
            _imapClient.UseMultiConnection = MultiConnectionMode.Disabled;
            // Set to 20 first, then lowered to Math.Min(20, 4) = 4 when the host name contains
            // "aol".
            _imapClient.ConnectionsQuantity = 20;

            // If AOL is used as host, limit the number of connections
            try
            {
                var host = _imapClient.Host;
                if (!string.IsNullOrWhiteSpace(host) && host.IndexOf("aol", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Cap connections for AOL
                    _imapClient.ConnectionsQuantity = Math.Min(_imapClient.ConnectionsQuantity, 4);
                }
            }
            catch { }
            // The timeout is only ever raised: 30000 becomes 120000, while 180000 stays as it is.
            if (_imapClient.Timeout < 120000) _imapClient.Timeout = 120000;
        }

        /// <summary>
        /// Walks the path one segment at a time so each parent exists before its child is created:
        /// "A/B/C" resolves "A", then "A/B", then "A/B/C". Each segment comes from the cache, or
        /// from the server, or is created and then fetched again; the result is the last segment's
        /// info.
        /// </summary>
        public ImapFolderInfo EnsureFolderExists(string fullPath)
        {
            if (_folderCache.TryGetValue(fullPath, out var folderInfo))
                return folderInfo;

            var parts = fullPath.Split('/');
            string currentPath = "";
            foreach (var part in parts)
            {
                currentPath = string.IsNullOrEmpty(currentPath) ? part : currentPath + "/" + part;

                if (!_folderCache.TryGetValue(currentPath, out folderInfo))
                {
                    folderInfo = _imapClient.GetFolderInfo(currentPath);
                    if (folderInfo == null)
                    {
                        _imapClient.CreateFolder(currentPath);
                        folderInfo = _imapClient.GetFolderInfo(currentPath);
                    }

                    // Ancestors are cached as well, so later paths that share a prefix skip those
                    // server round trips.
                    _folderCache[currentPath] = folderInfo;
                }
            }

            return folderInfo;
        }


        /// <summary>
        /// Asynchronous form of EnsureFolderExists. Cancellation is checked before each segment,
        /// and folders created before a cancel remain on the server and in the cache.
        /// </summary>
        public async Task<ImapFolderInfo> EnsureFolderExistsAsync(string fullPath, CancellationToken token)
        {
            if (_folderCache.TryGetValue(fullPath, out var folderInfo))
                return folderInfo;

            var parts = fullPath.Split('/');
            string currentPath = "";

            foreach (var part in parts)
            {
                token.ThrowIfCancellationRequested();
                currentPath = string.IsNullOrEmpty(currentPath) ? part : currentPath + "/" + part;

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
        /// Resolves the fixed top-level folder "NordeLix", so repeat calls are served from the
        /// cache.
        /// </summary>
        public ImapFolderInfo CreateCustomFolder()
        {
            return EnsureFolderExists("NordeLix");
        }

        public Task<ImapFolderInfo> CreateCustomFolderAsync(CancellationToken token)
        {
            return EnsureFolderExistsAsync("NordeLix", token);
        }

        /// <summary>
        /// Called after every client swap so that later lookups go to the new connection.
        /// </summary>
        public void ClearFolderCache() => _folderCache.Clear();

        /// <summary>
        /// Replaces the client with a bare new one that has a 1-second timeout, a single connection
        /// and no host or credentials copied. The old client is disposed right away, even if
        /// appends are still running on it, so their pending I/O ends.
        /// </summary>
        public void ForceAbortActiveIo()
        {
            // Swap in a fresh client immediately so new I/O doesn't bind to the disposed instance
            ImapClient toDispose = null;
            try
            {
                lock (_clientSwapLock)
                {
                    toDispose = _imapClient;
                    var newClient = new ImapClient
                    {
                        Timeout = 1000,
                        UseMultiConnection = MultiConnectionMode.Disabled,
                        ConnectionsQuantity = 1
                    };
                    _imapClient = newClient;
                    // Removing the old client from both tables means a later ReleaseClient for it
                    // finds nothing to do, so it is not disposed twice.
                    _pendingDispose.Remove(toDispose);
                    _inflightPerClient.Remove(toDispose);
                }
            }
            catch { }

            // Runs outside the lock, so a slow Dispose does not block AcquireClient.
            try { toDispose?.Dispose(); } catch { }
            ClearFolderCache();
        }

        /// <summary>
        /// Makes up to three attempts and returns true on success. It returns false after logging
        /// when attempts run out or when an error is not transient. It rethrows only when the
        /// caller's token is cancelled, including during a backoff delay.
        /// </summary>
        public async Task<bool> AppendWithRetryAsync(MapiMessage message, string entryId, string folderName,
    ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
        {
            int attempt = 0;
            // Backoff base in milliseconds: 2000, then 4000 for the second retry, capped at 30000.
            int delay = 2000;

            while (true)
            {
                // Per-attempt linked cancellation linked to client's configured timeout
                int OpTimeoutMs(ImapClient c) => Math.Clamp((c?.Timeout > 0 ? c.Timeout : 120_000) + 5_000, 60_000, 240_000);
                // Per-attempt deadline = client timeout + 5 s, clamped to 60–240 s. A timeout of
                // 120000 gives 125000, a timeout of 0 falls back to 120000 and gives 125000, and
                // 300000 is capped to 240000.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                attemptCts.CancelAfter(OpTimeoutMs(_imapClient));

                // Acquire per-attempt client bound inside slot
                var client = AcquireClient();

                try
                {
                    attemptCts.Token.ThrowIfCancellationRequested();

                    // Convert MapiMessage to MailMessage
                    var mail = message.ToMailMessage(new MailConversionOptions());

                    // Append on the client acquired for this attempt
                    var uid = await client.AppendMessageAsync(folderName, mail, attemptCts.Token);

                    // Preserve Unread: if the MapiMessage is not read, clear IsRead flag immediately after append (best-effort)
                    if (!message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ))
                    {
                        // Restoring the unread state is best effort: a failure here is ignored,
                        // and the append still counts as a success.
                        try { await client.RemoveMessageFlagsAsync(uid, ImapMessageFlags.IsRead, attemptCts.Token); } catch { }
                    }

                    // Successful append -> update rotation counter
                    int count = Interlocked.Increment(ref _successSinceLastReconnect);
                    // Gets the caller's token rather than the attempt token, so the attempt
                    // deadline does not cut a rotation short. The client held by this attempt is
                    // disposed only later, when ReleaseClient runs in finally.
                    await MaybeRotateClientOnQuotaAsync(token, count);

                    return true;
                }
                catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
                {
                    // Attempt timed out; recommend fresh client and retry, at most three attempts
                    await TryReconnectAsync(token);
                    // An attempt timeout reconnects and retries at once, with no backoff; the
                    // third timeout logs and gives up.
                    if (++attempt >= 3)
                    {
                        LogFailure(viewModel.LogFilePath, folderName, message.Subject, ex.Message);
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // The finally block still releases the client before the cancellation leaves
                    // the method.
                    throw; // user-requested cancel
                }
                catch (Exception ex) when (IsTransientImapError(ex))
                {
                    // The attempt is counted before the wording checks, which use the lowercased
                    // message.
                    attempt++;
                    var exMsg = ex.Message?.ToLowerInvariant() ?? string.Empty;
                    // If the server forcibly closed the connection mid-operation, reset the connection and retry
                    if (exMsg.Contains("an existing connection was forcibly closed by the remote host.")
                        || exMsg.Contains("bye") || exMsg.Contains("logging out") || exMsg.Contains("connection closed"))
                    {
                        // Only connection-closed wording forces a new client; other transient
                        // errors retry on the same client after the backoff.
                        await TryReconnectAsync(token);
                    }
                    if (attempt >= 3)
                    {
                        LogFailure(viewModel.LogFilePath, folderName, message.Subject, ex.Message ?? "Unknown");
                        return false;
                    }

                    // Jittered exponential backoff; add extra backoff for 'BYE'/logging out
                    int extraBackoff = (exMsg.Contains("bye") || exMsg.Contains("logging out")) ? 2000 : 0;
                    // Next(250, 1000) gives 250–999 ms, which spreads out retries from parallel
                    // tasks.
                    int jitter = _rng.Value.Next(250, 1000);
                    // Example: the first retry after a "bye" with a jitter of 500 waits 2000 + 500
                    // + 2000 = 4500 ms; the total is capped at 60000.
                    await Task.Delay(Math.Min(delay + jitter + extraBackoff, 60000), token);
                    delay = Math.Min(delay * 2, 30000);
                }
                catch (Exception ex)
                {
                    // Errors that are not transient are logged once and are not retried.
                    LogFailure(viewModel.LogFilePath, folderName, message.Subject, ex.Message ?? "Unknown");
                    return false;
                }
                finally
                {
                    // Always release the per-attempt client binding (do NOT dispose shared client here)
                    ReleaseClient(client);
                }
            }
        }

        // Parallel appends share one log file: one failure line at a time.
        private void LogFailure(string logFilePath, string folderName, string subject, string error)
        {
            lock (_logLock)
            {
                // Opens the file in append mode for each failure and closes it before the lock is
                // released.
                using var writer = new StreamWriter(logFilePath, true);
                writer.WriteLine($"{DateTime.Now} :: Folder: {folderName}, Message '{subject}' failed. Error: {error}");
            }
        }






        /// <summary>
        /// Starts one task per message in batch order and waits for all of them before returning
        /// the success and failure counts. Successes are recorded in the tracker as "S" with no
        /// folder, and failures as "F" with the folder name. If any task throws, for example on
        /// cancellation, Task.WhenAll rethrows and no counts are returned.
        /// </summary>
        public async Task<(int success, int failed)> UploadMessages(
            List<(MapiMessage message, string entryId)> batch,
            string folderName,
            ExportProgressViewModel viewModel,
            IncrementalHelper tracker,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            token.ThrowIfCancellationRequested();

            // Ensure client tuning
            ConfigureImapClientForAsync();

            // Clamp concurrency for stability (server connection limits)
            int maxConcurrency = 20; // keep moderate to avoid MaxConnection errors on some servers
            // A permit is taken in the loop before each task starts and released in that task's
            // finally, so the loop blocks while 20 tasks are running.
            using var semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);

            var tasks = new List<Task>();

            foreach (var (message, entryId) in batch)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    await semaphore.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    // ContinueWith swallows faults of the started tasks, so the original
                    // cancellation is the exception that gets rethrown.
                    await Task.WhenAll(tasks).ContinueWith(_ => { }); // the started tasks end before the semaphore is disposed
                    throw;
                }

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Append attempt (retry with fresh client and operation-level timeout inside)
                        var appended = await AppendWithRetryAsync(message, entryId, folderName, viewModel, tracker, token);
                        if (appended)
                        {
                            tracker.MarkAsProcessed(entryId, "S", null);
                            // The counters are shared by parallel tasks, so they are updated
                            // atomically.
                            Interlocked.Increment(ref success);
                        }
                        else
                        {
                            tracker.MarkAsProcessed(entryId, "F", folderName);
                            Interlocked.Increment(ref failed);
                        }

                        // UI updates on UI thread with background priority
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Runs on the UI thread once per message, whatever the outcome, so
                            // ProgressValue counts processed messages rather than successes.
                            viewModel.CurrentFolderName = $"{folderName}/{message.Subject}";
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                    finally
                    {
                        // Releases the permit even if the append or the UI dispatch throws.
                        semaphore.Release();
                    }
                }, token));
            }

            await Task.WhenAll(tasks);
            return (success, failed);
        }


        /// <summary>
        /// Decides whether AppendWithRetryAsync retries an error. It checks the exception type
        /// first, then a socket error code on the direct inner exception, then substrings of the
        /// message.
        /// </summary>
        private bool IsTransientImapError(Exception ex)
        {
            // 1) Strong timeout indicators
            if (ex is TimeoutException) return true;

            // 2) Socket-level transient errors (NET_WOULDBLOCK / NET_TRYAGAIN / bad file number bubbled as Io)
            if (ex is IOException) return true;
                
            // Only the direct inner exception is inspected; a SocketException nested deeper is not
            // reached by this check.
            if (ex.InnerException is SocketException sockEx)
            {
                switch (sockEx.SocketErrorCode)
                {
                    case SocketError.Interrupted:              // NET_BADFILENO
                    case SocketError.TooManyOpenSockets:
                    case SocketError.WouldBlock:               // NET_WOULDBLOCK
                    case SocketError.InProgress:
                    case SocketError.AlreadyInProgress:
                    case SocketError.AddressAlreadyInUse:
                    case SocketError.AddressNotAvailable:
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:          // reset scenarios
                    case SocketError.Shutdown:
                    case SocketError.TimedOut:
                    case SocketError.ConnectionRefused:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                    case SocketError.TryAgain:                 // NET_TRYAGAIN
                        return true;
                }
            }

            // 3) Lightweight string sniffing as a fallback
            var msg = ex.Message?.ToLowerInvariant() ?? "";

            if (msg.Contains("timeout")) return true;
            if (msg.Contains("connection closed")) return true;
            if (msg.Contains("server not available")) return true;
            if (msg.Contains("try again later")) return true;
            // The bare "connect" check also matches any message that contains "connection" or
            // "disconnect".
            if (msg.Contains("connectfailure") || msg.Contains("connect failure")
                || msg.Contains("connection refused") || msg.Contains("connect")) return true;

            // 4) Server-driven session resets/timeouts wording (Gmail BYE, logging out, GSMTP closed, etc.)
            if (msg.Contains("an existing connection was forcibly closed by the remote host.")
                || msg.Contains("bye") || msg.Contains("logging out")
                || msg.Contains("reset by peer") || msg.Contains("broken pipe"))
                return true;

            // A false result makes AppendWithRetryAsync log the error and stop retrying.
            return false;
        }

        /// <summary>
        /// Builds a new client from the old client's host, port, credentials, security, mode,
        /// connection count and timeout, publishes it, and queues the old client for deferred
        /// disposal. Waiting for the lock happens outside the try, so a cancelled token throws
        /// instead of returning false. Concurrent callers each perform a full reconnect in turn.
        /// </summary>
        private async Task<bool> TryReconnectAsync(CancellationToken token)
        {
            if (_imapClient == null) return false;

            // One reconnect at a time
            await _reconnectLock.WaitAsync(token);

            try
            {
                ImapClient oldClient;
                string host; int port; string username; string password; SecurityOptions security; MultiConnectionMode multi; int conns; int timeout;
                // The settings are read under the lock so they all come from one client, even if
                // ForceAbortActiveIo swaps the client at the same moment.
                lock (_clientSwapLock)
                {
                    oldClient = _imapClient;
                    host = oldClient.Host;
                    port = oldClient.Port;
                    username = oldClient.Username;
                    password = oldClient.Password;
                    security = oldClient.SecurityOptions;
                    multi = oldClient.UseMultiConnection;
                    conns = oldClient.ConnectionsQuantity;
                    timeout = oldClient.Timeout;
                }

                ImapClient newClient;
                // The credential constructor is used when either the user name or the password is
                // non-blank; otherwise only the host and port are set.
                if (!string.IsNullOrWhiteSpace(username) || !string.IsNullOrWhiteSpace(password))
                {
                    newClient = new ImapClient(host, port, username, password);
                }
                else
                {
                    newClient = new ImapClient();
                    newClient.Host = host;
                    newClient.Port = port;
                }

                newClient.SecurityOptions = security;
                newClient.UseMultiConnection = multi;
                newClient.ConnectionsQuantity = conns;
                newClient.Timeout = timeout;

                lock (_clientSwapLock)
                {
                    // The old client is not disposed here, because other attempts may still hold
                    // it.
                    _pendingDispose.Add(oldClient);
                    _imapClient = newClient;
                    if (!_inflightPerClient.ContainsKey(newClient))
                        _inflightPerClient[newClient] = 0;
                }

                ClearFolderCache();
                // Reapplies the connection count of 20 (4 for hosts containing "aol"), the
                // disabled multi-connection mode and the 120 s timeout floor, overriding the
                // copied values.
                ConfigureImapClientForAsync();

                // Cancellation during this pause is swallowed, so the reconnect still completes.
                try { await Task.Delay(1500, token); } catch { }
                // A blocking INBOX lookup that probes the new client; its failure is ignored, so
                // the method still returns true.
                try { _imapClient.GetFolderInfo("INBOX"); } catch { }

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
        
        private async Task MaybeRotateClientOnQuotaAsync(CancellationToken token, int currentCount)
        {
            // Reads the field once, so the host checked below belongs to a single client.
            var client = _imapClient;
            if (client == null) return;

            var host = client.Host ?? string.Empty;
            // Skip rotation for Gmail/Google to avoid repeated logins toward Google's complex security controls
            if (host.IndexOf("gmail", StringComparison.OrdinalIgnoreCase) >= 0
                || host.IndexOf("google", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // For hosts containing "gmail" or "google", rotation never happens and the counter
                // is never reset.
                return;
            }

            // When several appends finish with counts of, say, 1000 and 1001, only the one that
            // flips the gate from 0 to 1 reconnects; the others return at once.
            if (currentCount >= RotationThreshold &&
                Interlocked.CompareExchange(ref _rotationGate, 1, 0) == 0)
            {
                try
                {
                    await TryReconnectAsync(token);
                }
                finally
                {
                    // The reset runs even if the reconnect throws, and it discards any successes
                    // counted by other tasks during the reconnect.
                    Interlocked.Exchange(ref _successSinceLastReconnect, 0);
                    Volatile.Write(ref _rotationGate, 0);
                }
            }
        }

        // Acquire the current client bound to this task so callbacks don't rebind to a new client
        private ImapClient AcquireClient()
        {
            // Raising the count under the swap lock stops a concurrent swap from disposing this
            // client before the matching ReleaseClient.
            lock (_clientSwapLock)
            {
                var c = _imapClient;
                if (_inflightPerClient.TryGetValue(c, out var count))
                    _inflightPerClient[c] = count + 1;
                else
                    _inflightPerClient[c] = 1;
                return c;
            }
        }

        /// <summary>
        /// Releases a previously acquired client reference, decrementing the in-flight counter
        /// and disposing pending clients when safe.
        /// </summary>
        private void ReleaseClient(ImapClient client)
        {
            lock (_clientSwapLock)
            {
                if (_inflightPerClient.TryGetValue(client, out var count))
                {
                    // A count of 1 means this is the last holder, so the entry is removed and the
                    // client is disposed if it was already replaced.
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
                    // Not tracked (rare). If pending, dispose now.
                    if (_pendingDispose.Remove(client))
                    {
                        try { client.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the current client and every client still pending disposal, then clears the
        /// tracking state and the reconnect lock.
        /// </summary>
        public void Dispose()
        {
            _imapClient?.Dispose();
            _folderCache.Clear();
            _inflightPerClient.Clear();
            foreach (var client in _pendingDispose) { try { client.Dispose(); } catch { } }
            _pendingDispose.Clear();
            _reconnectLock.Dispose();
        }
    }
}
