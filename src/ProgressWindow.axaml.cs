/*
 * Runs a mailbox migration from PST storage files to an IMAP account inside a progress window, and
 * reports the outcome to the caller through Result and Error. When the window opens, non-demo
 * builds first ask a licensing endpoint whether the mailbox limit is reached. ExportDataAsync then
 * takes either the folder-tree path or the selected-messages path. Both paths stream messages from
 * a producer task through a bounded channel to a consumer that uploads them in batches of 20, with
 * shared counters updated through Interlocked. One CancellationTokenSource, cancelled by the abort
 * handlers, stops the work, and every step appends lines to a timestamped log file under the
 * destination folder.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PrineRio.Helpers;
using PrineRio.Helpers.Enums;
using PrineRio.Models;
using PrineRio.ViewModels;
using PrineRio.Views;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TreeksLicensingLibrary2;

namespace PrineRio;

public partial class ProgressWindow : Window
{
    /// <summary>
    /// Read by the caller after the window closes. It is left at None when the mailbox limit stops
    /// the run, or when the general catch in ExportDataAsync handles a failure.
    /// </summary>
    public DialogResult Result { get; set; } = DialogResult.None;
    /// <summary>
    /// Set on cancellation and on the mailbox-limit stop, and set to the exception message when the
    /// export fails.
    /// </summary>
    public string? Error { get; set; }

    private ImmutableHashSet<string> IgnoredFolders;
    /// <summary>
    /// Supplies the hardware identifier that CheckMailboxLimitAsync sends with its request.
    /// </summary>
    private HardwareID hwid = new();
    /// <summary>
    /// Created anew at the start of each export, and its token is passed through all migration
    /// work. It stays null until the export starts, so the abort handlers use a null-conditional
    /// Cancel.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Tracker for the export that is running now. ExportDataAsync creates it and
    /// DisposeTrackerSafely clears it.
    /// </summary>
    private IncrementalHelper? _tracker;

    public ProgressWindow()
    {
        InitializeComponent();
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an Ok result cancels, so dismissing the box leaves the migration running.
        var result = await MessageBox.ShowAsync(VisualRoot as Window, "Are you sure you want to abort the migration?", "Message", true, "Yes");
        if (result == MessageBox.MessageBoxResult.Ok)
        {
            // Cancelling makes the producer, the consumer and the folder recursion throw
            // OperationCanceledException, which ExportDataAsync logs as a user cancellation.
            cts?.Cancel();
            DisposeTrackerSafely();

            // The status flags are set only when the data context is the export view model, while
            // Result, Error and Close run in every case.
            if (DataContext is ExportProgressViewModel viewModel)
            {
                viewModel.ExportCompleted = "Aborting...";
                viewModel.IsCancelled = true;
            }

            Result = DialogResult.Error;
            Error = "Cancelled By User!";
            Close();
        }
    }

    /// <summary>
    /// Disposes the <see cref="_tracker"/> and clears it.
    /// Called on every exit path: normal completion, cancellation and abort.
    /// </summary>
    private void DisposeTrackerSafely()
    {
        // Any exception from Dispose is discarded, so the calling exit path still goes on to log
        // or close.
        try
        {
            _tracker?.Dispose();
        }
        catch
        {
            // Intentionally swallowed
        }
        finally
        {
            // Cleared even when Dispose throws, so a later call from another exit path finds null
            // and does nothing.
            _tracker = null;
        }
    }

    private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Starts a window move while the pointer is held on the border element.
        BeginMoveDrag(e);
    }

    private async void Window_Opened(object sender, EventArgs e)
    {
        // Without the export view model as data context, no check or export runs.
        if (DataContext is ExportProgressViewModel viewModel)
        {
            viewModel.CurrentFolderName = "Starting migration ...";

            // Demo builds skip the mailbox-limit check and go straight to the export.
            if (!App.IsDemo)
            {
                // A failed request does not throw here: it comes back as the "error|" prefix plus
                // the exception message, so it goes through the text comparison below like any
                // other response.
                string responseString = await CheckMailboxLimitAsync(158, viewModel.ImapClient.Username, "error|");

                // Any response containing "mailbox limit.", regardless of case, stops the run
                // before anything is exported.
                if (responseString == "You have reached mailbox limit." ||
                    responseString == "You have reached the mailbox limit." ||
                    responseString.Contains("mailbox limit.", StringComparison.OrdinalIgnoreCase))
                {
                    await MessageBox.ShowAsync(
                        this.VisualRoot as Window,
                        "You have reached the mailbox limit. Please contact support for further assistance.",
                        "Message",
                        false,
                        "OK");

                    // This stop leaves Result at None and puts the message in Error, which keeps
                    // it apart from both Ok and the Error result used for cancellation.
                    Result = DialogResult.None;
                    Error = "You have reached the mailbox limit.";
                    this.Close();
                    return;
                }
            }

            // Awaited, so the window closes only after ExportDataAsync has finished, failed or
            // been cancelled.
            await ExportDataAsync(viewModel);
        }
    }

    private async Task ExportDataAsync(ExportProgressViewModel viewModel)
    {
        try
        {
            // A new source for each export, and the abort handlers cancel whichever one is
            // current.
            cts = new CancellationTokenSource();

            // The log goes into a NordeLix subfolder of the destination, which is created if it is
            // missing.
            var NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
            Directory.CreateDirectory(NordeLixDir);

            // Colons and slashes are removed from the culture-dependent time string so the name is
            // valid on disk. For example, 14:05:09 gives "logs (140509).log". The writers below
            // open it in append mode.
            viewModel.LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + ").log";

            // With a node list, the first node's file names the tracker and the status text,
            // otherwise the single PST path is used. An empty node list throws here and lands in
            // the general catch.
            string pstFilePath = viewModel.Nodes != null
                ? viewModel.Nodes[0].File
                : viewModel.PstFilePath;

            viewModel.IsRunning = true;
            viewModel.ExportCompleted = "Migrating: " + Path.GetFileName(pstFilePath);

            var imapMigrationHelper = new ImapMigrationHelper(viewModel.ImapClient);

            // Built from the source file, the IMAP user name and the log path, and consulted in
            // incremental mode to skip entries it has already recorded.
            _tracker = new IncrementalHelper(pstFilePath,
                viewModel.ImapClient.Username,
                viewModel.LogFilePath);

            // The inner finally disposes the tracker before the completion line is written,
            // including when the migration throws.
            try
            {
                if (viewModel.IsSelectedExport)
                {
                    await MigrateSelectedMessagesAsync(imapMigrationHelper, viewModel, _tracker, NordeLixDir, cts.Token);
                }
                else
                {
                    await StartExport(imapMigrationHelper, viewModel, _tracker, NordeLixDir, cts.Token);
                }
            }
            finally
            {
                DisposeTrackerSafely();
            }

            // Reached whenever the migration returns normally. Folder-level errors are logged and
            // swallowed inside the migration methods, so this line can follow partial failures.
            using var logWriter = new StreamWriter(viewModel.LogFilePath, true);
            logWriter.WriteLine(DateTime.Now.ToString() + ":: [ Migration Completed! ]");

            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either path ends here: the log line is appended and Result becomes
            // Error.
            using var logWriter = new StreamWriter(viewModel.LogFilePath, true);
            logWriter.WriteLine(DateTime.Now.ToString() + ":: [ Cancelled By User! ]");

            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            Error = ex.Message; // shown by the migration window
        }

        // Runs after every catch, so the window closes on success, cancellation and failure alike.
        viewModel.IsRunning = false;
        this.Close();
    }

    private async Task StartExport(ImapMigrationHelper imapMigrationHelper, ExportProgressViewModel viewModel, IncrementalHelper tracker, string NordeLixDir, CancellationToken token)
    {
        // Each node stands for one PST file, opened read-only with shared read access and disposed
        // when the loop moves on.
        foreach (var node in viewModel.Nodes)
        {
            using (var logWriter = new StreamWriter(viewModel.LogFilePath, true))
                logWriter.WriteLine($"{DateTime.Now.ToString()}:: [ Migrating {Path.GetFileName(node.File)} to {viewModel.ImapClient.Username} ]");

            // The progress reset is marshalled to the UI thread because it sets bound view-model
            // properties.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = 100;
            }, DispatcherPriority.Background);

            using FileStream pstStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read);
            using Aspose.Email.Storage.Pst.PersonalStorage PST = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(pstStream);

            foreach (var folderNode in node.IsRootNode ? node.Nodes : [node]) // a folder's own menu migrates that folder
            {
                // This check stops a multi-folder run between folders, and deeper checks happen
                // inside MigrateFolderToImapAsync.
                if (token.IsCancellationRequested)
                    token.ThrowIfCancellationRequested();
                // A folder is processed when it or any descendant is checked, see IsNodeChecked.
                if (IsNodeChecked(node))
                {
                    await MigrateFolderToImapAsync(imapMigrationHelper, PST, folderNode, viewModel, tracker, token);
                }
            }
        }
    }

    /// <summary>
    /// Migrates one folder on a thread-pool task and then recurses into its subfolders. An
    /// unchecked folder with checked descendants uploads nothing itself but still recurses.
    /// Cancellation propagates out. Any other exception is logged and ends this folder and its
    /// remaining subfolders, while the caller goes on with sibling folders.
    /// </summary>
    private async Task MigrateFolderToImapAsync(ImapMigrationHelper imapMigrationHelper, Aspose.Email.Storage.Pst.PersonalStorage pst, TreeNode node, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
    {
        // Whole branches with nothing selected are left before the folder lookup.
        if (!IsNodeChecked(node))
            return;

        await Task.Run(async () =>
        {
            try
            {
                var folder = pst.GetFolderById(node.EntryIdString);

                // Only the node's own checkbox decides whether this folder's messages are
                // uploaded, and subfolders are visited below either way.
                if (node.IsChecked)
                {
                    token.ThrowIfCancellationRequested();

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = "Creating folder: " + node.Name;
                    }, DispatcherPriority.Background);

                    // Folders whose names appear in either list are logged and not uploaded, but
                    // their subfolders are still visited.
                    if (IsSystemFolder(node.Name) || IsSpecialSystemFolder(node.Name))
                    {
                        using var logWriter = new StreamWriter(viewModel.LogFilePath, true);
                        logWriter.WriteLine($"{DateTime.Now} Skipping system folder or special folder: {folder.DisplayName}");
                    }
                    else
                    {
                        // Creates the server folder for the node's full path if needed, then
                        // selects it so the uploads land there.
                        var serverFolder = await imapMigrationHelper.EnsureFolderExistsAsync(node.FullPath, token);
                        await viewModel.ImapClient.SelectFolderAsync(serverFolder.Name, token);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            // In demo mode the maximum is capped at 20. For example, 35 messages
                            // show a maximum of 20 and 12 messages show 12.
                            viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                        }, DispatcherPriority.Background);

                        imapMigrationHelper.ConfigureImapClientForAsync();

                        // These counters are shared by the producer and consumer tasks, so they
                        // are changed with Interlocked and read with Volatile.
                        int success = 0;
                        int failed = 0;
                        int skipped = 0;

                        // A capacity of 50 with Wait mode pauses the producer while 50 extracted
                        // messages are pending, which bounds memory during uploads. The
                        // single-reader and single-writer flags match the one producer and one
                        // consumer.
                        var channel = Channel.CreateBounded<(Aspose.Email.Mapi.MapiMessage msg, string entryId)>(
                            new BoundedChannelOptions(50)
                            {
                                SingleReader = true,
                                SingleWriter = true,
                                FullMode = BoundedChannelFullMode.Wait
                            });

                        var producerTask = Task.Run(async () =>
                        {
                            try
                            {
                                // The producer enumerates entry IDs, filters and extracts each
                                // message, and writes it to the channel.
                                foreach (var entryId in folder.EnumerateMessagesEntryId())
                                {
                                    token.ThrowIfCancellationRequested();
                                    // This reads the consumer's success count. Because uploads
                                    // happen in batches, the producer can queue more messages
                                    // before the count reaches 20.
                                    if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                        break;
                                    // In incremental mode, entries the tracker reports as migrated
                                    // are skipped before extraction.
                                    if (viewModel.IsIncremental && tracker.HasMigrated(entryId))
                                        continue;

                                    Aspose.Email.Mapi.MapiMessage message;

                                    try
                                    {
                                        // An extraction failure counts as failed and is logged
                                        // with its entry ID, then the loop moves to the next
                                        // message.
                                        message = pst.ExtractMessage(entryId);
                                    }
                                    catch (Exception ex)
                                    {
                                        Interlocked.Increment(ref failed);

                                        using var logWriter = new StreamWriter(viewModel.LogFilePath, true);

                                        logWriter.WriteLine(
                                            DateTime.Now.ToString()
                                            + ":: Folder: " + folder.DisplayName
                                            + " EntryId: " + entryId
                                            + " Extract failed: " + ex.Message);

                                        continue;
                                    }

                                    bool passesDateFilter = true;

                                    // The filter applies only when it is enabled and both bounds
                                    // are set. Comparing dates alone makes both ends inclusive:
                                    // with 1 to 31 March, a message delivered on 31 March at 23:59
                                    // passes.
                                    if (viewModel.IsDateFilterChecked
                                        && viewModel.StartDate.HasValue
                                        && viewModel.EndDate.HasValue)
                                    {
                                        DateTime msgDate = message.DeliveryTime.Date;

                                        DateTime startDate = viewModel.StartDate.Value.Date;
                                        DateTime endDate = viewModel.EndDate.Value.Date;

                                        if (msgDate < startDate || msgDate > endDate)
                                        {
                                            passesDateFilter = false;

                                            Interlocked.Increment(ref skipped);
                                            // Messages out of range count as skipped and are
                                            // recorded in the tracker with the marker "K" and the
                                            // folder path instead of being uploaded.
                                            tracker.MarkAsProcessed(entryId, "K", node.FullPath);
                                        }
                                    }

                                    if (passesDateFilter)
                                    {
                                        // Waits while the channel is full, and the token lets
                                        // cancellation end that wait.
                                        await channel.Writer.WriteAsync((message, entryId), token);
                                    }
                                }
                            }
                            finally
                            {
                                // Completing the writer in finally makes the consumer's wait
                                // return false after the last item, including when the producer
                                // throws. TryComplete tolerates a writer that the consumer or the
                                // fault continuation has already completed.
                                channel.Writer.TryComplete();
                            }
                        }, token);

                        var consumerTask = Task.Run(async () =>
                        {
                            // The consumer drains the channel into batches of up to 20 and uploads
                            // each batch.
                            var batch = new List<(Aspose.Email.Mapi.MapiMessage msg, string entryId)>(20);

                            // Uploads the current batch, adds the helper's success and failure
                            // counts to the shared totals, and empties the list. An empty batch
                            // returns right after the cancellation check.
                            async Task FlushAsync()
                            {
                                token.ThrowIfCancellationRequested();

                                if (batch.Count == 0)
                                    return;

                                var result = await imapMigrationHelper.UploadMessages(
                                    batch,
                                    serverFolder.Name,
                                    viewModel,
                                    tracker,
                                    token);

                                Interlocked.Add(ref success, result.success);
                                Interlocked.Add(ref failed, result.failed);

                                batch.Clear();
                            }

                            while (true)
                            {
                                // Drains everything already buffered before waiting again. For
                                // example, 45 buffered items give two uploads of 20 and leave 5 in
                                // the batch.
                                while (channel.Reader.TryRead(out var item))
                                {
                                    token.ThrowIfCancellationRequested();

                                    batch.Add((item.msg, item.entryId));

                                    if (batch.Count >= 20)
                                    {
                                        await FlushAsync();

                                        // In demo mode the consumer stops after the first flush
                                        // that brings successes to 20 or more, and completes the
                                        // writer. Items still buffered are not uploaded.
                                        if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                        {
                                            channel.Writer.TryComplete();
                                            return;
                                        }
                                    }
                                }

                                // Returns false only once the writer is completed and the channel
                                // is empty, which ends the outer loop.
                                var hasItems = await channel.Reader.WaitToReadAsync(token);

                                if (!hasItems)
                                    break;
                            }

                            // Uploads the last partial batch, such as the remaining 5 of 45,
                            // unless cancellation has been requested.
                            if (!token.IsCancellationRequested)
                                await FlushAsync();
                        }, token);
                        _ = consumerTask.ContinueWith(_ => channel.Writer.TryComplete(), TaskContinuationOptions.OnlyOnFaulted); // a failed consumer frees the waiting producer

                        await Task.WhenAll(consumerTask, producerTask); // the consumer's error first

                        using (var logwriter = new StreamWriter(viewModel.LogFilePath, true))
                        {
                            // The counters are local to each call, so this summary covers this
                            // folder only.
                            logwriter.WriteLine($"{DateTime.Now.ToString()}::  Folder : {folder.DisplayName}, Migrated Successfully: {success}, Failed: {failed}, Skipped: {skipped}");
                        }
                    }
                }

                // Recursion follows the PST folder tree, and each subfolder is tested again
                // through IsNodeChecked.
                if (node.Nodes.Count > 0)
                {
                    foreach (var subNode in node.Nodes)
                    {
                        if (IsNodeChecked(subNode))
                            await MigrateFolderToImapAsync(imapMigrationHelper, pst, subNode, viewModel, tracker, token);
                    }
                }

            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches ExportDataAsync instead of being logged as a
                // folder error.
                throw;
            }
            catch (Exception ex)
            {
                using (var logWriter = new StreamWriter(viewModel.LogFilePath, true))
                {
                    // Other errors are logged with the node's file and end this folder's work, and
                    // the calling loop continues with the next folder.
                    logWriter.WriteLine($"{DateTime.Now.ToString()}::  File : {node.File}, Error : {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Uploads a prepared list of messages into one server folder created by the helper. It uses
    /// the same producer, consumer and batch-of-20 scheme as the folder path, without the
    /// incremental or date filters. Cancellation propagates and other errors are logged.
    /// </summary>
    private async Task MigrateSelectedMessagesAsync(ImapMigrationHelper imapMigrationHelper, ExportProgressViewModel viewModel, IncrementalHelper tracker, string NordeLixDir, CancellationToken token)
    {
        await Task.Run(async () =>
        {
            try
            {
                // The target folder is created and selected before any upload.
                var serverFolder = await imapMigrationHelper.CreateCustomFolderAsync(token);
                await viewModel.ImapClient.SelectFolderAsync(serverFolder.Name, token);

                using (var logWriter = new StreamWriter(viewModel.LogFilePath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now.ToString()}:: [ Migrating selected messages inside: {serverFolder.Name} ]");
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.CurrentFolderName = "Migrating messages inside " + serverFolder.Name;
                    viewModel.ProgressValue = 0;
                    // The maximum is the message count, or 20 in demo mode when there are at least
                    // 20 messages.
                    viewModel.ProgressMaximum = (App.IsDemo && viewModel.Messages.Count >= 20) ? 20 : viewModel.Messages.Count;
                    viewModel.ExportCompleted = "Migrating file: " + Path.GetFileName(viewModel.PstFilePath);
                }, DispatcherPriority.Background);

                imapMigrationHelper.ConfigureImapClientForAsync();

                int success = 0;
                int failed = 0;

                var channel = Channel.CreateBounded<(Aspose.Email.Mapi.MapiMessage msg, string entryId)>(
                    new BoundedChannelOptions(50)
                    {
                        SingleReader = true,
                        SingleWriter = true,
                        FullMode = BoundedChannelFullMode.Wait
                    });

                var producerTask = Task.Run(async () =>
                {
                    try
                    {
                        // Feeds the already extracted messages in list order, and the demo check
                        // stops once 20 uploads have succeeded.
                        foreach (var item in viewModel.Messages)
                        {
                            if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                break;
                            token.ThrowIfCancellationRequested();
                            await channel.Writer.WriteAsync(((item.msg, item.entryId)), token);
                        }
                    }
                    finally
                    {
                        channel.Writer.TryComplete();
                    }
                }, token);

                var consumerTask = Task.Run(async () =>
                {
                    var batch = new List<(Aspose.Email.Mapi.MapiMessage msg, string entryId)>(20);

                    async Task FlushAsync()
                    {
                        token.ThrowIfCancellationRequested();

                        if (batch.Count == 0)
                            return;

                        var result = await imapMigrationHelper.UploadMessages(
                            batch,
                            serverFolder.Name,
                            viewModel,
                            tracker,
                            token);

                        Interlocked.Add(ref success, result.success);
                        Interlocked.Add(ref failed, result.failed);

                        batch.Clear();
                    }

                    while (true)
                    {
                        while (channel.Reader.TryRead(out var item))
                        {
                            token.ThrowIfCancellationRequested();

                            batch.Add((item.msg, item.entryId));

                            // A full batch uploads at once, and a partial one waits for more items
                            // or for the end of input.
                            if (batch.Count >= 20)
                            {
                                await FlushAsync();

                                if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                {
                                    channel.Writer.TryComplete();
                                    return;
                                }
                            }
                        }

                        var hasItems = await channel.Reader.WaitToReadAsync(token);

                        if (!hasItems)
                            break;
                    }

                    // The final partial batch is sent only when no cancellation has been
                    // requested.
                    if (!token.IsCancellationRequested)
                        await FlushAsync();
                }, token);
                _ = consumerTask.ContinueWith(_ => channel.Writer.TryComplete(), TaskContinuationOptions.OnlyOnFaulted); // a failed consumer frees the waiting producer

                await Task.WhenAll(consumerTask, producerTask); // the consumer's error first

                using (var logWriter = new StreamWriter(viewModel.LogFilePath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now.ToString()}::  Migrated Successfully: {success}, Failed: {failed}");
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so ExportDataAsync records the run as cancelled.
                throw;
            }
            catch (Exception ex)
            {
                using (var logWriter = new StreamWriter(viewModel.LogFilePath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now.ToString()}::  Error : {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Matched against the node name without regard to case. A match skips the folder's own
    /// messages but still visits its subfolders.
    /// </summary>
    private static bool IsSystemFolder(string folderName)
    {
        var systemFolders = new[]
        {
                "RSS Feeds",
                "Quick Step Settings",
                "Suggested Contacts",
                "Conversation Action Settings",
                "Search Folders",
                "Sync Issues",
                "Local Failures",
                "Server Failures",
                "Conflicts"
            };

        return systemFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tested together with IsSystemFolder, so a name in either list is handled the same way.
    /// </summary>
    private static bool IsSpecialSystemFolder(string folderName)
    {
        var systemFolders = new[]
        {
                "Calendar",
                "Contacts",
                "Tasks",
                "Notes",
                "Journal"
            };

        return systemFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recursive, returning true when the node or any descendant at any depth is checked. For
    /// example, an unchecked root with one checked grandchild returns true.
    /// </summary>
    public bool IsNodeChecked(TreeNode treeNode)
    {
        return treeNode.IsChecked || treeNode.Nodes.Any(IsNodeChecked);
    }

    /// <summary>
    /// Runs the same cancel steps as CloseButton_Click but without confirmation. Result and Error
    /// are set and the window closes only when the data context is the export view model.
    /// </summary>
    private void AbortBtn_Click(object sender, RoutedEventArgs e)
    {
        cts?.Cancel();
        DisposeTrackerSafely();

        if (this.DataContext is ExportProgressViewModel viewModel)
        {
            viewModel.ExportCompleted = "Aborting...";
            viewModel.IsCancelled = true;
            this.Result = DialogResult.Error;
            this.Error = "Cancelled By User!";
            this.Close();
        }
    }

    /// <summary>
    /// Posts a form-encoded request with the hardware ID, product ID and email, and returns the
    /// response body as text. Any failure, including a non-success status, returns errorPrefix
    /// followed by the exception message instead of throwing.
    /// </summary>
    public async Task<string> CheckMailboxLimitAsync(int productId, string email, string errorPrefix = "error|")
    {
        try
        {
            using var content = new StringContent(
                $"qt=activate-mailbox&hwid={hwid.ActualHardwareID}&productid={productId}&email={email}",
                Encoding.UTF8,
                "application/x-www-form-urlencoded"
            );

            using var client = new HttpClient();

            using var response = await client.PostAsync(
                "http://api.licensing.example",
                content
            );

            // A non-success status throws here, so it comes back as the error-prefixed string.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            return errorPrefix + ex.Message;
        }
    }
}
