/*
 * Searches the mail folders checked in a tree of PST files and collects the matching messages into
 * FilteredMessages for display. SearchCommand opens each root's file and walks its folder nodes
 * recursively through ProcessNodeAsync. For each checked folder, ProcessNodeAsync builds a query
 * from the filter fields with CreateCombinedQuery, then applies date and attachment tests to each
 * message itself. Cancellation goes through the shared cts field: SearchCommand creates it,
 * StopCommand cancels it, and ProcessNodeAsync checks its token before each message.
 */
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Tools.Search;
using PrineRio.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrineRio.ViewModels;

public partial class SearchMailViewModel : ViewModelBase
{
    /// <summary>
    /// Replaced by each search, so StopCommand cancels only the most recent one.
    /// </summary>
    private CancellationTokenSource cts;

    [ObservableProperty] public bool isLoading;

    [ObservableProperty] public bool isChecked = false;
    [ObservableProperty] public bool isReadChecked = false;
    [ObservableProperty] public bool isUnreadChecked = false;
    [ObservableProperty] public bool isHasAttachmentChecked = false;

    [ObservableProperty] public string from;
    [ObservableProperty] public string to;
    [ObservableProperty] public string subject;
    [ObservableProperty] public string hasWords;
    [ObservableProperty] public bool hasAttachment;

    public ObservableCollection<PrineRio.Models.TreeNode> Nodes { get; }

    [ObservableProperty] public bool isAllChecked = true;

    public ObservableCollection<MapiMessage> Messages { get; set; } = new ObservableCollection<MapiMessage>();

    public ObservableCollection<SearchMessageInfo> FilteredMessages { get; set; } = new ObservableCollection<SearchMessageInfo>();

    [ObservableProperty]
    private bool selectAll;

    [ObservableProperty] private bool isCountVisible;
    [ObservableProperty] private string itemsCount = "";

    /// <summary>
    /// Start and end dates are compared by calendar date only and include both ends; a null date
    /// leaves that side of the range open.
    /// </summary>
    [ObservableProperty] public DateTimeOffset? startDate;
    [ObservableProperty] public DateTimeOffset? endDate;


    /// <summary>
    /// Each root node holds a PST file path in File, and its Nodes hold that file's folder tree.
    /// </summary>
    public SearchMailViewModel(ObservableCollection<PrineRio.Models.TreeNode> nodes)
    {
        Nodes = nodes;
    }

    [RelayCommand]
    public async Task SearchCommand()
    {
        try
        {
            cts = new CancellationTokenSource();
            IsLoading = true;
            // Unchecks the old results before they are cleared, through OnSelectAllChanged.
            SelectAll = false;

            FilteredMessages.Clear();

            foreach (var root in Nodes)
            {
                try
                {
                    // Both the stream and the storage are disposed at the end of each root's
                    // iteration, so only one file is open at a time.
                    using var stream = new FileStream(root.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var PST = PersonalStorage.FromStream(stream);
                    // The root itself is not searched as a folder; only its descendants are.
                    foreach (var child in root.Nodes)
                    {
                        await ProcessNodeAsync(PST, child, cts.Token);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A file that cannot be opened is passed over, as a folder that cannot be read is
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Reached after either a full run or a cancellation, so the count covers whatever was
        // added before the stop.
        IsLoading = false;
        IsCountVisible = true;
        ItemsCount = $"{FilteredMessages.Count} Messages Found.";
    }

    private async Task ProcessNodeAsync(PersonalStorage PST, PrineRio.Models.TreeNode node, CancellationToken token)
    {
        // An unchecked folder's own messages are skipped, but its subfolders are still visited
        // below, so a checked subfolder under an unchecked parent is still searched.
        if (node.IsChecked)
        {
            try
            {
                // If the folder cannot be found or read, the empty catch below skips it and its
                // subfolders are still visited.
                var folder = PST.GetFolderById(node.EntryIdString);

                // Rebuilt for each folder from the current filter values; null means no filter is
                // set, so the whole folder is listed.
                MailQuery query = CreateCombinedQuery();

                var messageInfos = query != null ? folder.GetContents(query) : folder.GetContents();

                foreach (var message in messageInfos)
                {
                    // Stopping takes effect between messages, and the exception reaches
                    // SearchCommand through the rethrow below.
                    token.ThrowIfCancellationRequested();

                    MapiMessage msg;
                    try
                    {
                        msg = PST.ExtractMessage(message);
                    }
                    catch (Exception)
                    {
                        continue; // a message that cannot be read is passed over, not the rest of its folder
                    }

                    // Because the time of day is dropped, a message delivered late on the end date
                    // still matches.
                    bool dateMatch = (StartDate == null || msg.DeliveryTime.Date >= StartDate.Value.Date) && (EndDate == null || msg.DeliveryTime.Date <= EndDate.Value.Date);

                    // Only non-inline attachments count, so a message whose attachments are all
                    // inline fails when this filter is on.
                    bool attachmentsMatch = !IsHasAttachmentChecked || msg.Attachments.Any(a => a.IsInline == false);


                    if (dateMatch && attachmentsMatch)
                    {
                        // The bound collection is changed on the UI thread, and each add is
                        // awaited so results keep their order.
                        await Dispatcher.UIThread.InvokeAsync(() =>FilteredMessages.Add(new SearchMessageInfo(msg, message.EntryIdString)),DispatcherPriority.Background);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the whole search ends instead of the general catch swallowing the
                // cancellation for this folder alone.
                throw;
            }
            catch (Exception)
            {
            }
        }

        // The walk is depth-first: a folder's messages come before those of its subfolders.
        foreach (var child in node.Nodes)
        {
            await ProcessNodeAsync(PST, child, token);
        }
    }


    [RelayCommand]
    public void ClearFilterCommand()
    {
        From = string.Empty;
        To = string.Empty;
        Subject = string.Empty;
        HasWords = string.Empty;
        StartDate = null;
        EndDate = null;

        FilteredMessages.Clear();

        IsHasAttachmentChecked = false;
        IsAllChecked = true;
        IsReadChecked = false;
        IsUnreadChecked = false;
        SelectAll = false;
        IsCountVisible = false;
    }

    /// <summary>
    /// Checks or unchecks every message currently in the results.
    /// </summary>
    partial void OnSelectAllChanged(bool value)
    {
        foreach (var item in FilteredMessages)
        {
            item.IsChecked = value;
        }
    }

    [RelayCommand]
    public void StopCommand()
    {
        // SearchCommand must have run first, because cts is null until then.
        cts.Cancel();
    }

    public bool IsNodeChecked(PrineRio.Models.TreeNode node)
    {
        // True if the node or any of its descendants is checked.
        return node.IsChecked || node.Nodes.Any(IsNodeChecked);
    }

    public bool IsAnyNodeChecked(ObservableCollection<PrineRio.Models.TreeNode> nodes)
    {
        // An empty collection gives false.
        return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
    }


    public MailQuery CreateCombinedQuery()
    {
        // For example, "a@x; b@y;" is trimmed to "a@x; b@y" and split into "a@x" and "b@y". A
        // value of only spaces passes this check and yields one empty entry.
        var fromAddresses = !string.IsNullOrEmpty(From)
       ? From.Trim(';', ' ').Split(';', StringSplitOptions.TrimEntries)
       : Array.Empty<string>();


        var toAddresses = !string.IsNullOrEmpty(To)
       ? To.Trim(';', ' ').Split(';', StringSplitOptions.TrimEntries)
       : Array.Empty<string>();

        // Words are split on commas only; semicolons and spaces are only trimmed from the ends.
        var searchWords = !string.IsNullOrEmpty(HasWords)
       ? HasWords.Trim(',', ' ', ';').Split(',', StringSplitOptions.TrimEntries)
       : Array.Empty<string>();

        var builder = new PersonalStorageQueryBuilder();
        // Set by each filter that adds a condition; if none does, the method returns null.
        bool hasQuery = false;

        if (fromAddresses != null && fromAddresses.Length > 0)
        {
            hasQuery = true;
            var fromQuery = builder.From.Contains(fromAddresses[0], true);
            for (int i = 1; i < fromAddresses.Length; i++)
            {
                var nextFrom = builder.From.Contains(fromAddresses[i], true);
                // For example, two addresses give Or(Contains(a), Contains(b)).
                fromQuery = builder.Or(fromQuery, nextFrom);
            }
        }

        if (toAddresses != null && toAddresses.Length > 0)
        {
            hasQuery = true;
            var toQuery = builder.To.Contains(toAddresses[0], true);
            for (int i = 1; i < toAddresses.Length; i++)
            {
                var nextTo = builder.To.Contains(toAddresses[i], true);
                toQuery = builder.Or(toQuery, nextTo);
            }
        }

        if (searchWords != null && searchWords.Length > 0)
        {
            hasQuery = true;
            var wordQuery = builder.Text.Contains(searchWords[0], true);

            for (int i = 1; i < searchWords.Length; i++)
            {
                var nextWords = builder.Text.Contains(searchWords[i], true);
                wordQuery = builder.Or(wordQuery, nextWords);
            }
        }

        if (!string.IsNullOrWhiteSpace(Subject))
        {
            hasQuery = true;
            builder.Subject.Contains(Subject, true);
        }

        if (IsHasAttachmentChecked)
        {
            hasQuery = true;
            builder.HasFlags(MapiMessageFlags.MSGFLAG_HASATTACH);
        }

        if (IsReadChecked)
        {
            hasQuery = true;
            builder.HasFlags(MapiMessageFlags.MSGFLAG_READ);
        }

        if (IsUnreadChecked)
        {
            hasQuery = true;
            // Selects messages without the read flag, meaning unread ones.
            builder.HasNoFlags(MapiMessageFlags.MSGFLAG_READ);
        }

        if (!hasQuery)
        {
            // A null result tells ProcessNodeAsync to list the folder's whole contents.
            return null;
        }

        return builder.GetQuery();
    }
}
