/*
 * Backs a mail-reading screen that shows messages from PST files opened with Aspose.Email.
 * PopulateTree adds a folder tree for a PST file and selects its Inbox. FilterMessages resets the
 * paging state and calls LoadMoreCommand, which reopens the selected node's PST file and appends
 * up to 20 messages per call to FilteredMessages, passing each through FilterQuery whenever a
 * search or checkbox filter is set. LoadIndex is the paging cursor shared by these two methods. A
 * WebView shows the selected message's body through a converter binding and hands user-clicked
 * links to FileHelper.OpenUrl, and theme changes recompute sender colors.
 */
using Avalonia.Controls;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using MessageInfo = PrineRio.Models.MessageInfo;
using AvaloniaWebView;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WebViewCore.Events;
using Avalonia;
using Avalonia.Threading;

namespace PrineRio.ViewModels
{
    public partial class MailViewModel : ViewModelBase
    {
        #region "Variable"

        [ObservableProperty]
        private bool _isDemo;

        [ObservableProperty]
        public bool _hasMessages;

        private readonly IPSTDataService _pstDataService;
        public readonly ISettingsService _settingsService;

        [ObservableProperty]
        private bool _isFoldersPaneOpen = true;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private MessageInfo _selectedMessage;

        [ObservableProperty]
        private EmailColorMapper _colorMapper = new();

        [ObservableProperty]
        private WebView _mailViewer;

        /// <summary>
        /// Position in the selected folder's message sequence where the next LoadMoreCommand
        /// continues. In filtered loading it counts messages examined, not messages added.
        /// </summary>
        public int LoadIndex { get; set; } = 0;

        /// <summary>
        /// Lets only one FilterMessages body run at a time; _filterVersion numbers each request so
        /// a queued request that has been superseded can skip itself.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _filterLock = new(1, 1);
        private int _filterVersion;

        [ObservableProperty]
        private string _filterText = "";

        [ObservableProperty]
        private bool _filterRead = false;

        [ObservableProperty]
        private bool _filterUnread = false;

        [ObservableProperty]
        private bool _filterHasAttachments = false;

        /// <summary>
        /// These three checkbox flags are the ones FilterQuery and LoadMoreCommand read; read and
        /// unread are kept mutually exclusive by their change handlers.
        /// </summary>
        [ObservableProperty]
        private bool _isReadChecked;

        [ObservableProperty]
        private bool _isUnreadChecked;

        [ObservableProperty]
        private bool _isHasAttachmentsChecked;

        public ObservableCollection<MapiAttachment> Attachments { get; set; } = new ObservableCollection<MapiAttachment>();
        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<MessageInfo> Messages { get; set; } = new ObservableCollection<MessageInfo>();
        /// <summary>
        /// Receives every loaded message, and SelectedMessage is taken from it.
        /// </summary>
        public ObservableCollection<MessageInfo> FilteredMessages { get; set; } = new ObservableCollection<MessageInfo>();

        #endregion

        #region "Constructor"

        /// <summary>
        /// Application.Current must already exist, because both the theme subscription and the
        /// converter lookup in InitializeMailViewer go through it. Dispose removes the theme
        /// handler again.
        /// </summary>
        public MailViewModel(IPSTDataService pstDataService, ISettingsService settingsService)
        {
            _pstDataService = pstDataService;
            _settingsService = settingsService;

            // Subscribe to theme changes
            Application.Current.ActualThemeVariantChanged += OnThemeChanged;

            // Mail viewer initialization
            InitializeMailViewer();
        }

        #endregion

        #region "Methods"

        public void InitializeMailViewer()
        {
            // The viewer is built in code so its HtmlContent can be bound to SelectedMessage
            // through the MailBodyThemeConverter application resource. The binding has no source,
            // so it resolves against the WebView's data context, which must be this view model for
            // bodies to appear.
            MailViewer = new WebView();

            // Create and apply binding
            var binding = new Avalonia.Data.Binding
            {
                Path = nameof(SelectedMessage),
                Converter = (Avalonia.Data.Converters.IValueConverter)Application.Current.FindResource("MailBodyThemeConverter")
            };
            MailViewer.Bind(AvaloniaWebView.WebView.HtmlContentProperty, binding);

            // Subscribe to events (note: events cannot be bound, only callbacks)
            MailViewer.NavigationStarting += OnNavigationStarting;
        }

        /// <summary>
        /// The theme event can arrive off the UI thread, so the recoloring is posted to the
        /// dispatcher.
        /// </summary>
        private void OnThemeChanged(object? sender, EventArgs e)
        {
            // Update the color mapper's theme
            ColorMapper.CurrentTheme = Application.Current.ActualThemeVariant;

            // Refresh message colors if needed
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var message in Messages)
                {
                    // Sender colors depend on the mapper's CurrentTheme, which was set just above,
                    // so each message is recomputed from its sender address.
                    message.RandomColor = ColorMapper.GetColorForEmail(message.SenderEmail);
                }

                // Force refresh of selected message if it exists
                if (SelectedMessage != null)
                {
                    // Trigger a property change to re-evaluate the binding
                    SelectedMessage.Body = SelectedMessage.Body;
                }
            });
        }

        /// <summary>
        /// Every change of the search text starts a reload without awaiting it; during fast typing,
        /// the version check in FilterMessages makes queued older requests return early.
        /// </summary>
        partial void OnFilterTextChanged(string value)
        {
            _ = FilterMessages();
        }

        partial void OnIsReadCheckedChanged(bool value)
        {
            // Checking Read clears Unread. That change runs the other handler with false, which
            // does nothing, so the two handlers cannot loop.
            if (value && IsUnreadChecked)
            {
                IsUnreadChecked = false;
            }
        }

        partial void OnIsUnreadCheckedChanged(bool value)
        {
            if (value && IsReadChecked)
            {
                IsReadChecked = false;
            }
        }

        [RelayCommand]
        public async Task SearchMessagesAsync(object? sender)
        {
            

        }

        [RelayCommand]
        public async Task ClearFiltersCommand(object? sender)
        {
            // If the text was non-empty, this also starts a reload through OnFilterTextChanged.
            // The awaited call below takes a newer version, so that earlier request skips itself
            // if it is still queued.
            FilterText = "";
            IsReadChecked = false;
            IsUnreadChecked = false;
            IsHasAttachmentsChecked = false;
            await FilterMessages();
        }

        [RelayCommand]
        public async Task LoadMoreCommand()
        {
            // Loading needs a selected folder with an entry id, because the folder is looked up by
            // that id.
            if (SelectedNode == null || string.IsNullOrEmpty(SelectedNode.EntryIdString)) return;

            // Each call reopens the PST file read-only, sharing it for reading, and disposes it at
            // the end. Any exception ends the load, and messages already added stay in the list.
            try
            {
                // Open PST file
                using var fileStream = new FileStream(SelectedNode.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var PST = await Task.Run(() => PersonalStorage.FromStream(fileStream));

                // Get folder
                var folder = PST.GetFolderById(SelectedNode.EntryIdString);

                // Determine whether to use filtered loading
                bool hasFilters = IsReadChecked || IsHasAttachmentsChecked || IsUnreadChecked || !string.IsNullOrEmpty(FilterText);

                // With a filter set, the remaining messages from LoadIndex on are listed and
                // examined one by one until 20 match. For example, starting at 0, if the 20th
                // match is message 45, LoadIndex ends at 46 and the next call starts there.
                if (hasFilters)
                {
                    // Enumerate messages for filtered loading
                    var allMessages = await Task.Run(() =>
                        folder.EnumerateMessages().Skip(LoadIndex).ToList()
                    );

                    if (allMessages.Count == 0) return;

                    int filteredCount = 0;
                    foreach (var message in allMessages)
                    {
                        if (filteredCount >= 20) break;

                        // Extract full message
                        var mapiMessage = await Task.Run(() => PST.ExtractMessage(message));

                        // Apply filters
                        if (FilterQuery(mapiMessage))
                        {
                            // The collection is bound to the UI, so each add runs on the UI
                            // thread. Awaiting it keeps messages in folder order.
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                FilteredMessages.Add(await MessageInfo.FromMapiMessageAsync(mapiMessage, message.EntryIdString, ColorMapper));
                            }, DispatcherPriority.Background);

                            filteredCount++;
                        }

                        // Always increment load index
                        LoadIndex++;
                    }
                }
                else
                {
                    // Direct loading without filters
                    int loadCount = Math.Min(20, Math.Min(folder.ContentCount - LoadIndex, folder.ContentCount));

                    if (loadCount <= 0 || folder.ContentCount <= 0) return;

                    var list = await Task.Run(() => folder.GetContents(LoadIndex, loadCount));

                    // Convert to MessageInfo and add to collection
                    foreach (var message in list)
                    {
                        MapiMessage mapiMessage = await Task.Run(() => PST.ExtractMessage(message));

                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            FilteredMessages.Add(await MessageInfo.FromMapiMessageAsync(mapiMessage, message.EntryIdString, ColorMapper));
                        }, DispatcherPriority.Background);
                    }

                    // The cursor advances by the number of messages requested, ready for the next
                    // page.
                    LoadIndex += loadCount;
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        public async Task RemoveCommand(TreeNode? rootNode)
        {
            // A null node is ignored; otherwise that root and its subtree leave the tree.
            if (rootNode is not null)
            {
                Nodes.Remove(rootNode);
            }
        }

        public async Task PopulateTree(string pstFilePath)
        {
            var folders = await _pstDataService.GetEmailFoldersAsync(pstFilePath);

            TreeNode rootNode = await PSTHelper.PopulateTreeAsync(pstFilePath, folders);
            // Roots accumulate, so each PST file opened adds another top-level node.
            Nodes.Add(rootNode);

            if (rootNode.Nodes.Count > 0)
            {
                // Prefers a child named Inbox, compared without case, and otherwise falls back to
                // the first child.
                SelectedNode = rootNode.Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)) ?? rootNode.Nodes[0];
            }
        }

        [RelayCommand]
        public async Task FilterMessages()
        {
            // One load at a time: a filter changed during a load waits for it, and only the newest waiting one loads
            var version = ++_filterVersion;
            await _filterLock.WaitAsync();
            try
            {
                // Another request arrived while this one waited, so only the newer one reloads.
                if (version != _filterVersion) return;
                // Starting from index 0 with empty lists makes LoadMoreCommand fetch the first
                // page again.
                LoadIndex = 0;
                Messages.Clear();
                FilteredMessages.Clear();

                await LoadMoreCommand();
                // Reflects only the first page, since this runs after a single LoadMoreCommand.
                HasMessages = FilteredMessages.Count > 0;

                if (HasMessages)
                {
                    SelectedMessage = FilteredMessages[0];
                }
            }
            finally
            {
                _filterLock.Release();
            }
        }

        private async void OnNavigationStarting(object? sender, WebViewUrlLoadingEventArg? e)
        {
            // The platform-specific raw arguments are needed to tell user clicks from navigations
            // the control starts itself.
            if (e?.RawArgs == null) return;

            // Use reflection to get the IsUserInitiated property
            bool isUserInitiated = false;
            var rawType = e.RawArgs.GetType();
            // The raw argument type varies by platform, so the property is looked up by
            // reflection. Without it the navigation counts as not user-initiated and goes ahead,
            // as when the bound HTML loads.
            if (rawType.GetProperty("IsUserInitiated") is not null)
            {
                isUserInitiated = (bool)rawType.GetProperty("IsUserInitiated").GetValue(e.RawArgs);
            }

            if (isUserInitiated)
            {
                // Cancel is set before the first await, because the handler returns to the WebView
                // at that await and the flag has to be in place by then.
                e.Cancel = true;
                await FileHelper.OpenUrl(e.Url.ToString());
            }
        }

        public void Dispose()
        {
            // Unsubscribe to prevent memory leaks
            Application.Current.ActualThemeVariantChanged -= OnThemeChanged;
        }

        /// <summary>
        /// A message passes only if it meets every active filter; an inactive filter accepts
        /// everything.
        /// </summary>
        private bool FilterQuery(MapiMessage message)
        {
            // First check search filter
            bool matchesSearchFilter = true;
            bool hasSearchFilter = !string.IsNullOrEmpty(FilterText);

            if (hasSearchFilter)
            {
                // A case-insensitive substring match in any of sender name, sender address, To,
                // Subject, Cc or Bcc display is enough, and null fields count as no match.
                matchesSearchFilter =
                    (message.SenderName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (message.SenderEmailAddress?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (message.DisplayTo?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (message.Subject?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (message.DisplayCc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (message.DisplayBcc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true);
            }

            // If search filter exists but doesn't match, return false
            if (hasSearchFilter && !matchesSearchFilter)
            {
                return false;
            }

            // Then check attachment filter - only filter if the checkbox is checked
            bool matchesAttachmentFilter = true;
            if (IsHasAttachmentsChecked)
            {
                // Only non-inline attachments count, so a message whose only attachments are
                // inline does not pass.
                matchesAttachmentFilter = message.Attachments.Any(a => !a.IsInline);
            }

            // If attachment filter is checked but message has no attachments, return false
            if (IsHasAttachmentsChecked && !matchesAttachmentFilter)
            {
                return false;
            }

            // Check read/unread filters
            bool matchesReadFilter = true;
            if (IsReadChecked || IsUnreadChecked)
            {
                bool isRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
                // The read state comes from MSGFLAG_READ. If both boxes were checked every message
                // would pass, but the change handlers keep them exclusive.
                matchesReadFilter = (IsReadChecked && isRead) || (IsUnreadChecked && !isRead);

                if (!matchesReadFilter)
                {
                    return false;
                }
            }

            // All filters passed
            return true;
        }

        #endregion
    }
}
