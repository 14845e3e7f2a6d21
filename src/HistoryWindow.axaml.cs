/*
 * Shows a window that lists migration history entries and lets the user retry a history entry's
 * failed messages, copying them from its PST file to an IMAP server. A retry starts with a login
 * dialog, puts a new tracker and IMAP helper on the history item, and opens the PST read-only.
 * MigrateFailedMessagesAsync then runs a producer task that extracts messages and a consumer task
 * that appends them, joined by a bounded channel. The retry's token is linked to a window-wide
 * cancellation source, so closing the window after confirmation stops the retry. Each retry,
 * cancel or close path disposes the item's helper and tracker and nulls the tracker.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using PrineRio.Helpers.Enums;
using PrineRio.Models;
using PrineRio.ViewModels;
using PrineRio.Views;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace PrineRio;

public partial class HistoryWindow : Window
{
    /// <summary>
    /// Created once per window and never replaced; each retry links its token to this source, so
    /// cancelling it in StopProcessing reaches all running retries.
    /// </summary>
    private readonly CancellationTokenSource globalCancellationTokenSource = new();

    private CancellationToken GlobalCancellationToken => globalCancellationTokenSource.Token;

    public HistoryWindow()
    {
        InitializeComponent();
        // The handlers below pattern-match DataContext, so the close button does nothing if it is
        // ever replaced by another type.
        DataContext = new HistoryWindowViewModel();
    }

    private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private async void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryWindowViewModel viewModel)
        {
            // Asks for confirmation only while some entry has its retry flag set; otherwise the
            // window closes at once.
            if (viewModel.HistoryCollection.Any(h => h.IsFailedProcessing))
            {
                var result = await MessageBox.ShowAsync(
                    VisualRoot as Window,
                    "Are you sure! you want to stop processing files?",
                    "Confirm",
                    true,
                    "Yes");

                // Any other answer leaves the window open and the retries running.
                if (result == MessageBox.MessageBoxResult.Ok)
                {
                    // Cancellation comes first so running retries see the token before their
                    // helpers are disposed below.
                    await StopProcessing();

                    foreach (var h in viewModel.HistoryCollection)
                    {
                        try
                        {
                            // Errors are swallowed per entry so one failing dispose neither skips
                            // the remaining entries nor blocks Close.
                            h.IsFailedProcessing = false;
                            h.ImapMigrationHelper?.Dispose();
                        }
                        catch { }
                        finally
                        {
                            // Runs in finally so the tracker is released even when the helper's
                            // dispose throws; nulling it lets later null-conditional calls skip
                            // it.
                            try { h.tracker?.Dispose(); } catch { }
                            h.tracker = null;
                        }
                    }
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

    }

    private async void Window_Opened(object? sender, EventArgs e)
    {
        if (DataContext is HistoryWindowViewModel viewModel)
        {
            await viewModel.LoadHistoryData();
        }
    }

    private async void RetryFailedButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.CommandParameter is HistoryInfo history)
        {
            var login = new HistoryLoginWindow(history.UserEmail);
            await login.ShowDialog(this);

            // A cancelled or failed login returns before any helper is created, so nothing needs
            // disposing.
            if (login.Result != DialogResult.Ok)
                return;

            // Both helpers are stored on the history item so the consumer, the cancel button and
            // the close handler can reach and dispose them.
            history.tracker = new Helpers.IncrementalHelper(history.DbFolderPath);
            history.ImapMigrationHelper = new PrineRio.Helpers.FailedImapMigrationHelper(login.ImapClient!);

            DirectoryInfo folder = new(history.DbFolderPath);

            try
            {
                // FileShare.Read lets other readers open the PST while the retry reads it.
                using var fs = new FileStream(history.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fs);

                // Either closing the window or the entry's own cancellation stops the retry.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(GlobalCancellationToken,history.ProcessingCancellationToken);

                await MigrateFailedMessagesAsync(pst, history, linked.Token);
                history.Refresh();
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException ex)
            {
                await MessageBox.ShowAsync(this, ex.Message, "Error", false, "OK");
            }
            finally
            {
                // Runs after every outcome, so each retry starts with fresh helpers.
                try { history.ImapMigrationHelper?.Dispose(); } catch { }
                try { history.tracker?.Dispose(); } catch { }
                history.tracker = null;
            }
        }
    }

    private async Task MigrateFailedMessagesAsync(Aspose.Email.Storage.Pst.PersonalStorage pst, HistoryInfo history, CancellationToken token)
    {
        // Both tasks update these counters, so changes go through Interlocked.
        int success = 0, failed = 0;
        var folderName = "";

        // Set before the empty check so the close handler sees the retry as running; it is cleared
        // again on every exit path.
        history.IsFailedProcessing = true;

        // Materialized so the count can be checked and the first entry's folder read before the
        // tasks start.
        var failedEntries = history.tracker.EnumerateFailedEntries().ToList();

        if (failedEntries.Count == 0)
        {
            history.IsFailedProcessing = false;
            return;
        }

        await Task.Run(async () =>
        {
            try
            {
                token.ThrowIfCancellationRequested();

                // Selects the first entry's folder up front; the consumer selects another only
                // when an item's folder differs from the current server folder's name.
                var serverFolder = history.ImapMigrationHelper.EnsureFolderExistsSafe(failedEntries[0].folderPath);
                await history.ImapMigrationHelper.SelectFolderSafeAsync(serverFolder.Name, token);
                history.ImapMigrationHelper.ConfigureImapClientForAsync();

                // With a capacity of 50 and Wait mode, WriteAsync blocks once 50 messages are
                // queued, which limits how many extracted messages are held in memory.
                var consumerChannel = System.Threading.Channels.Channel.CreateBounded<(Aspose.Email.Mapi.MapiMessage msg, string entryId, string folder)>(
                    new System.Threading.Channels.BoundedChannelOptions(50)
                    {
                        SingleReader = true,
                        SingleWriter = true,
                        FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                    });

                var consumer = Task.Run(async () =>
                {
                    while (true)
                    {
                        // Drains queued items without awaiting; once the queue is empty and the
                        // writer is completed, WaitToReadAsync returns false and the loop breaks.
                        if (consumerChannel.Reader.TryRead(out var item))
                        {
                            token.ThrowIfCancellationRequested();

                            if (!serverFolder.Name.Equals(item.folder))
                            {
                                serverFolder = history.ImapMigrationHelper.EnsureFolderExistsSafe(item.folder);
                                await history.ImapMigrationHelper.SelectFolderSafeAsync(serverFolder.Name, token);
                            }

                            bool ok = await history.ImapMigrationHelper
                                .AppendFailedWithRetryAsync(item.msg, item.entryId, serverFolder.Name, history,history.tracker, token);

                            if (ok)
                            {
                                // On success the entry is marked processed with "S", its failed
                                // record is cleared and the item's retry count rises.
                                history.tracker.MarkAsProcessed(item.entryId, "S",null);
                                Interlocked.Increment(ref success);
                                history.RetryFailedCount++;
                                history.tracker.ClearFailedMessagesAfterSuccess(item.entryId);
                                // In demo mode the consumer completes the writer and exits after
                                // 20 successes; the producer checks the same counter and stops.
                                if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                {
                                    consumerChannel.Writer.TryComplete();
                                    return;
                                }
                            }
                            else
                            {
                                // A failed append is counted, and the entry is not marked
                                // processed.
                                Interlocked.Increment(ref failed);
                            }

                            continue;
                        }

                        if (await consumerChannel.Reader.WaitToReadAsync(token))
                            continue;

                        break;
                    }
                }, token);
                _ = consumer.ContinueWith(_ => consumerChannel.Writer.TryComplete(), TaskContinuationOptions.OnlyOnFaulted); // a failed consumer frees the waiting producer

                var producer = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var (EntryId, folder) in failedEntries)
                        {
                            token.ThrowIfCancellationRequested();

                            if (App.IsDemo && Volatile.Read(ref success) >= 20)
                                break;

                            // Shared with the log line and the channel item, so each message
                            // carries the folder it was read from.
                            folderName = folder;

                            Aspose.Email.Mapi.MapiMessage msg;

                            try
                            {
                                msg = pst.ExtractMessage(EntryId);
                            }
                            catch (Exception ex)
                            {
                                // An extraction failure is counted and logged with its folder and
                                // entry id, and the loop moves on to the next entry.
                                Interlocked.Increment(ref failed);
                                using var logWriter = new StreamWriter(history.LogFilePath, append: true);
                                logWriter.WriteLine(DateTime.Now.ToString() + ":: Folder: " + folderName + " EntryId: " + EntryId + " Extract failed: " + ex.Message);
                                continue;
                            }

                            // Waits while the channel is full; the token also cancels this wait.
                            await consumerChannel.Writer.WriteAsync((msg, EntryId, folderName), token);
                        }
                    }
                    finally
                    {
                        // Completing in finally, even on error or cancellation, lets the
                        // consumer's WaitToReadAsync return false so its loop ends.
                        consumerChannel.Writer.TryComplete();
                    }
                }, token);

                await Task.WhenAll(consumer, producer); // the consumer's error first
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                using var logWriter = new StreamWriter(history.LogFilePath, append: true);
                logWriter.WriteLine(DateTime.Now.ToString() + ":: " + " File : " + history.PstFileName +", Error : " + ex.Message);
            }
            finally
            {
                // Cleared on every outcome so the close handler no longer asks for confirmation.
                history.IsFailedProcessing = false;
            }

        }, token);
    }

    private async void CancelRetryButton_Click(object? sender, RoutedEventArgs e)
    {
        var b = sender as Button;

        if (b?.CommandParameter is HistoryInfo history)
        {
            try
            {
                // The entry's processing is cancelled before the helper is disposed; any error is
                // swallowed and the tracker is still released in finally.
                await history.CancelProcessing();
                history.IsFailedProcessing = false;
                history.ImapMigrationHelper?.Dispose();
                history.Refresh();
            }
            catch { }
            finally
            {
                try { history.tracker?.Dispose(); } catch { }
                history.tracker = null;
            }
        }
    }

    private async Task StopProcessing()
    {
        // The guard skips the cancel when the source is already cancelled, so repeated closes do
        // not cancel it again.
        if (globalCancellationTokenSource != null &&
            !globalCancellationTokenSource.IsCancellationRequested)
        {
            await globalCancellationTokenSource.CancelAsync();
        }
    }
}
