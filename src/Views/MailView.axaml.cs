/*
 * Code-behind for the mail pane of a PST viewer, which keeps the shared MainWindowViewModel's list
 * of opened PST paths and the folder trees of the mail, calendar, contact, task and note view
 * models in step, and handles message listing, attachments, saving and printing. Opening, removing
 * or clearing files follows one order: change PstFilePaths, then ClearTree empties every view
 * model, then RefreshTree rebuilds them from each remaining path. Tree and filter handlers reset
 * the MailViewModel's paging state and call LoadMoreCommand to fill the list. The attachment, save
 * and print handlers first check IsDemo, which is copied from the main window when the control
 * loads. Most handlers catch exceptions and show the message in a message box.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrineRio.Helpers;
using PrineRio.Helpers.Enums;
using PrineRio.Models;
using PrineRio.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives; // Required for FlyoutBase
using Avalonia.Input; // Required for PointerPressedEventArgs
using Avalonia.Platform.Storage; // Required for FilePickerOpenOptions and FilePickerFileType
using Avalonia.VisualTree; // Required for GetVisualRoot()
using System.Collections.Generic;

#nullable disable
namespace PrineRio.Views;

public partial class MailView : UserControl
{
    private static Action<object> alk;
    /// <summary>
    /// Starts true and is replaced by the main window's flag in the Loaded handler, so the gated
    /// handlers refuse to work until that copy happens.
    /// </summary>
    public bool IsDemo = true;

    public MailView()
    {
        InitializeComponent(true);

        // Runs on Loaded rather than in the constructor because VisualRoot is only set once the
        // control is attached to a window; if the root is not a MainWindow, or the DataContext is
        // not a MailViewModel, nothing is copied or opened.
        Loaded += async (_, e) =>
        {
            var mainWindow = VisualRoot as MainWindow;
            if (mainWindow != null)
            {
                this.IsDemo = mainWindow.IsDemo;
                var viewModel = DataContext as MailViewModel;
                if (viewModel != null)
                {
                    viewModel.IsDemo = this.IsDemo;
                    // The settings service holds the path saved by RefreshTree for the last file
                    // in the list; ClearTree stores null there, so after the Clear button nothing
                    // is reopened on the next load.
                    var lastOpenedFilePath = await viewModel._settingsService.GetLastOpenedFilePathAsync();
                    var argList = Environment.GetCommandLineArgs();
                    // A command-line PST wins over the remembered path; argList[0] is the
                    // executable, so the first real argument is argList[1], and ToLower makes the
                    // check case-insensitive, e.g. "C:\mail\Archive.PST" becomes
                    // "c:\mail\archive.pst", which ends with ".pst" and is opened instead.
                    if (argList.Length > 1 && argList[1].ToLower().EndsWith(".pst"))
                    {
                        lastOpenedFilePath = argList[1];
                    }
                    // A null or empty path, for example after a clear, skips opening entirely.
                    if (!String.IsNullOrEmpty(lastOpenedFilePath))
                    {
                        await OpenFile(lastOpenedFilePath);
                    }
                }
            }
        };
    }

    /// <summary>
    /// Several files can be picked; each is passed to OpenFile in turn, and every OpenFile call
    /// clears and rebuilds all trees from the whole path list, so picking three new files runs
    /// RefreshTree three times, over one, two and then three paths.
    /// </summary>
    private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(App.TopLevel);
        if (topLevel != null)
        {
            var storageProvider = topLevel.StorageProvider;
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open PST File",
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("PST File")
                    {
                        // Both lowercase and uppercase patterns are listed so the filter matches
                        // either spelling of the extension on platforms where patterns are
                        // case-sensitive.
                        Patterns = new[] { "*.pst", "*.PST" },
                        MimeTypes = new[] { "application/octet-stream" }
                    }
                },
                AllowMultiple = true
            });
            // A cancelled picker yields an empty list, so no file is opened.
            if (files.Count > 0)
            {
                foreach (var file in files)
                {
                    // Extract the local path from the file URI
                    var filePath = file.Path.LocalPath;
                    await OpenFile(filePath);
                }
            }
        }
    }

    /// <summary>
    /// Opens the export dialog over the entire mail tree from the main view model's MailView, but
    /// only after at least one PST path has been opened.
    /// </summary>
    private async void MigrateButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = VisualRoot as MainWindow;
        try
        {
            var mainViewModel = mainWindow.DataContext as MainWindowViewModel;
            if (mainViewModel != null)
            {
                // A count of zero means no PST has been opened, so the user is told to open one
                // and no dialog is shown.
                if (mainViewModel.PstFilePaths.Count <= 0)
                {
                    await MessageBox.ShowAsync(VisualRoot as Window, "Please click on the open button to select the folder!", "Message", false, "OK");
                    return;
                }

                // The whole Nodes collection is handed over, covering every folder from every open
                // file; ExportMenuItem_Click instead passes a single node.
                ExportWindowViewModel exportWindowViewModel = new(mainViewModel.MailView.Nodes);
                ExportWindow exportWindow = new() { DataContext = exportWindowViewModel };
                await exportWindow.ShowDialog(VisualRoot as Window);
                return;
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(mainWindow, exception.Message, "Error", false, "OK");
            return;
        }
    }

    /// <summary>
    /// Shows the history window modally over this control's window; nothing is read back from it.
    /// </summary>
    private async void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var historyWindow = new HistoryWindow();
        await historyWindow.ShowDialog(VisualRoot as Window);
    }
        
    private async void BuyButton_Click(object sender, RoutedEventArgs e) => await FileHelper.OpenUrl("https://www.vendor.example/free-pst-viewer/upgrade.php");

    /// <summary>
    /// Shows the online activation dialog with the main window's tlli value; on an Ok result it
    /// sets Exit and closes the main window.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            // tlli is passed through from the main window unchanged.
            var activate = new ActivateWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == DialogResult.Ok)
            {
                mainWindow.Exit = true;
                mainWindow.Close();
            }
        }
    }

    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            await new AboutWindow().ShowDialog(mainWindow);
        }
    }

    /// <summary>
    /// UseShellExecute hands the web address to the operating system so it opens in the default
    /// browser; any failure to launch is swallowed and the click just does nothing.
    /// </summary>
    private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/free-pst-viewer/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Same flow as online activation with the offline dialog, except an Ok result only sets Exit
    /// and leaves the main window open.
    /// </summary>
    private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            var activate = new OfflineLicenseWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == DialogResult.Ok)
            {
                mainWindow.Exit = true;
            }
        }
    }

    /// <summary>
    /// Switching folders resets paging, both message lists and the unread and attachment quick
    /// filters before loading the first page of the newly selected node.
    /// </summary>
    private async void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var viewModel = DataContext as MailViewModel;
        if (viewModel != null)
        {
            if (viewModel.SelectedNode != null)
            {
                // Reset pagination
                viewModel.LoadIndex = 0;
                viewModel.Messages.Clear();
                viewModel.FilteredMessages.Clear();

                // Reset quick filter settings
                viewModel.IsUnreadChecked = false;
                viewModel.IsHasAttachmentsChecked = false;

                // Clear search settings (a filter text being cleared reloads the list itself)
                if (viewModel.FilterText != "")
                {
                    viewModel.FilterText = "";
                    return;
                }

                // Populate first 20 mail items into list view
                await viewModel.LoadMoreCommand();

                // The first message is selected and HasMessages updated only when LoadIndex, as
                // left by LoadMoreCommand, is 20 or less; a larger value leaves the selection and
                // HasMessages as they were.
                if (viewModel.LoadIndex <= 20)
                {
                    // Display first message if any
                    viewModel.SelectedMessage = viewModel.FilteredMessages.Count > 0 ? viewModel.FilteredMessages[0] : null;
                    viewModel.HasMessages = viewModel.FilteredMessages.Count > 0;
                }
            }
        }
    }

    /// <summary>
    /// Handles a click in the message list: clears the previous message's attachments first so a
    /// message without attachments shows none, then re-reads the selected message's attachments
    /// from the PST of the selected tree node by EntryId.
    /// </summary>
    private async void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as MailViewModel;
            if (viewModel != null)
            {
                viewModel.Attachments.Clear();
                if (ListView.SelectedItem is MessageInfo selectedMessage)
                {
                    viewModel.SelectedMessage = selectedMessage;
                    if (selectedMessage.HasAttachment)
                    {
                        var attachments = await PSTHelper.FetchAttachmentsAsync(viewModel.SelectedNode.File, selectedMessage.EntryId);
                        foreach (var attachment in attachments)
                        {
                            // Inline attachments, such as images embedded in the body, are left
                            // out so only real file attachments are listed.
                            if (!attachment.IsInline)
                            {
                                viewModel.Attachments.Add(attachment);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Opens the flyout attached to the clicked control, so pressing the search border shows its
    /// search options.
    /// </summary>
    private void SearchBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    /// <summary>
    /// Saves and opens the attachment carried in the menu item's CommandParameter; in demo mode a
    /// purchase message is shown instead.
    /// </summary>
    private async void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is MapiAttachment attachment)
                {
                    await FileHelper.SaveAndOpenAttachment(attachment);
                }
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Lets the user save an attachment through a save dialog whose file type is built from the
    /// attachment's own extension; in demo mode a purchase message is shown instead.
    /// </summary>
    private async void SaveAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is MapiAttachment attachment)
                {
                    // Get ext suggestions
                    var ext = Path.GetExtension(attachment.FileName);

                    var storageProvider = topLevel.StorageProvider;

                    // Create save file dialog
                    var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Attachment",
                        SuggestedFileName = attachment.FileName,
                        DefaultExtension = ext,
                        FileTypeChoices = new List<FilePickerFileType>
                        {
                            new(ext.TrimStart('.').ToUpper() + " File")
                            {
                                Patterns = new string[] { "*" + ext },
                                MimeTypes = new string[] { attachment.MimeTag }
                            }
                        },
                        ShowOverwritePrompt = true
                    });

                    // Save attachmet
                    if (file != null)
                    {
                        // The await using disposes the stream once Save has written to it, so the
                        // file is closed when the method leaves this block.
                        await using var stream = await file.OpenWriteAsync();
                        attachment.Save(stream);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Saves the clicked message in a format chosen by the extension the user picks, re-reading the
    /// full message from the PST of the selected tree node by EntryId; in demo mode a purchase
    /// message is shown instead.
    /// </summary>
    private async void SaveMessage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is MessageInfo messageInfo)
                {
                    var filename = messageInfo.Subject;
                    // Sanitize the message subject to remove any invalid characters for file name
                    if (filename == "" || filename == null)
                    {
                        filename = "(no subject)";
                    }
                    else
                    {
                        filename = string.Join("_", messageInfo.Subject.Split(Path.GetInvalidFileNameChars()));
                    }
                    // Trim to 25 characters if too long
                    filename = filename.Length > 25 ? filename.Substring(0, 25) : filename;

                    // Set default ext as EML file format
                    var defaultExt = ".eml";

                    var storageProvider = topLevel.StorageProvider;

                    // Prompt save file dialog
                    var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Message",
                        SuggestedFileName = filename,
                        DefaultExtension = defaultExt,
                        FileTypeChoices = new List<FilePickerFileType>
                        {
                            new(defaultExt.TrimStart('.').ToUpper() + " Format")
                            {
                                Patterns = new string[] { "*" + defaultExt }
                            },
                            new("EMLX Format")
                            {
                                Patterns = new string[] { "*.emlx" },
                            },
                            new("MSG Format")
                            {
                                Patterns = new string[] { "*.msg" },
                            },
                            new("HTML Format")
                            {
                                Patterns = new string[] { "*.html" },
                            },
                            new("MHTML Format")
                            {
                                Patterns = new string[] { "*.mhtml" },
                            },
                            new("Outlook Template Format")
                            {
                                Patterns = new string[] { "*.oft" },
                            }
                        },
                        ShowOverwritePrompt = true
                    });

                    // Save Message file
                    if (file != null)
                    {
                        var model = DataContext as MailViewModel;
                        if (model != null)
                        {
                            // The message is re-read using the tree's SelectedNode file, the PST
                            // that owns the list the message came from.
                            var message = await PSTHelper.FetchMessageAsync(model.SelectedNode.File, messageInfo.EntryId);
                            await using var stream = await file.OpenWriteAsync();
                            // The match is case-sensitive on the extension without its dot, so
                            // only the lowercase forms select those formats; any other extension,
                            // or none, is saved as EML.
                            switch (Path.GetExtension(file.Name).TrimStart('.'))
                            {
                                case "emlx":
                                    message.Save(stream, SaveOptions.DefaultEmlx);
                                    break;
                                case "msg":
                                    message.Save(stream, SaveOptions.DefaultMsgUnicode);
                                    break;
                                case "html":
                                    message.Save(stream, SaveOptions.DefaultHtml);
                                    break;
                                case "mhtml":
                                    message.Save(stream, SaveOptions.DefaultMhtml);
                                    break;
                                case "oft":
                                    message.Save(stream, SaveOptions.DefaultOft);
                                    break;
                                default:
                                    message.Save(stream, SaveOptions.DefaultEml);
                                    break;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Prints the message shown in the mail viewer by running the page's print script there; in
    /// demo mode a purchase message is shown instead.
    /// </summary>
    private async void PrintMessage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var viewModel = DataContext as MailViewModel;
            if (viewModel != null)
            {
                // Invoke runs the lambda on the UI thread and returns the Task it produces, which
                // is awaited so script errors reach the catch below.
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await viewModel.MailViewer.ExecuteScriptAsync("window.print()");
                });
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Turns off the read, unread and attachment filters and reloads the list from the first page;
    /// only FilteredMessages is cleared here, not Messages.
    /// </summary>
    private async void ClearQuickFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as MailViewModel;
        if (viewModel != null)
        {
            viewModel.IsReadChecked = false;
            viewModel.IsUnreadChecked = false;
            viewModel.IsHasAttachmentsChecked = false;
            viewModel.LoadIndex = 0;
            viewModel.FilteredMessages.Clear();
            await viewModel.LoadMoreCommand();
        }
    }

    /// <summary>
    /// Adds a path and rebuilds every tree; a path already in the list is skipped, and List
    /// Contains uses exact, case-sensitive string equality, so the same file typed with different
    /// case counts as new.
    /// </summary>
    private async Task OpenFile(string pstFilePath)
    {
        var mainWindow = VisualRoot as MainWindow;
        try
        {
            var mainViewModel = mainWindow.DataContext as MainWindowViewModel;
            if (mainViewModel != null)
            {
                // Allow only unique file names to be added
                if (mainViewModel.PstFilePaths.Contains(pstFilePath) == false)
                {
                    // Add the new PST file path to the collection
                    mainViewModel.PstFilePaths.Add(pstFilePath);
                    // App.PstFiles is given the same collection object, so later changes to
                    // PstFilePaths are also seen through App.PstFiles.
                    App.PstFiles = mainViewModel.PstFilePaths;

                    // Clear the tree to build the new tree
                    await ClearTree(mainViewModel);

                    // Process all of the PST files to build the tree
                    await RefreshTree(mainViewModel);
                }
            }
        }
        catch (Exception exception)
        {
            (mainWindow.DataContext as MainWindowViewModel)?.PstFilePaths.Remove(pstFilePath);
            await MessageBox.ShowAsync(mainWindow, exception.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Repopulates all five view models from every path in order; each view model can be absent, in
    /// which case it is skipped.
    /// </summary>
    private async Task RefreshTree(MainWindowViewModel mainViewModel)
    {
        foreach (var pstFilePath in mainViewModel.PstFilePaths)
        {
            var mailViewModel = DataContext as MailViewModel;
            if (mailViewModel != null)
            {
                await mailViewModel.PopulateTree(pstFilePath);
                // The saved path is overwritten on each pass, so with paths [A, B] the stored last
                // path ends as B.
                await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(pstFilePath);
            }

            var calendarViewModel = mainViewModel.CalendarView;
            if (calendarViewModel != null)
            {
                await calendarViewModel.PopulateTree(pstFilePath);
                // The calendar is redrawn after each file is added to its tree, not once at the
                // end.
                await calendarViewModel.UpdateCalendar();
            }

            var contactViewModel = mainViewModel.ContactView;
            if (contactViewModel != null)
            {
                await contactViewModel.PopulateTree(pstFilePath);
            }

            var taskViewModel = mainViewModel.TaskView;
            if (taskViewModel != null)
            {
                await taskViewModel.PopulateTree(pstFilePath);
            }

            var noteViewModel = mainViewModel.NoteView;
            if (noteViewModel != null)
            {
                await noteViewModel.PopulateTree(pstFilePath);
            }
        }
        // Expands the first root node; if its container has not been generated yet
        // ContainerFromItem returns null, and the expansion lands on a throwaway TreeViewItem,
        // leaving the tree collapsed.
        if (FolderTree.Items.Count > 0)
        {
            var treeViewItem = FolderTree.ContainerFromItem(FolderTree.Items[0]) as TreeViewItem;
            var firstitem = treeViewItem ?? new TreeViewItem();
            firstitem.IsExpanded = true;
        }
    }

    /// <summary>
    /// Empties the nodes, lists and selections of all five view models so RefreshTree can rebuild
    /// them from scratch; the mail view also stores a null last-opened path, and its Messages list
    /// is not cleared here.
    /// </summary>
    private async Task ClearTree(MainWindowViewModel mainViewModel)
    {
        var mailViewModel = DataContext as MailViewModel;
        if (mailViewModel != null)
        {
            mailViewModel.Nodes.Clear();
            await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(null);
            mailViewModel.FilteredMessages.Clear();
        }

        var calendarViewModel = mainViewModel.CalendarView;
        if (calendarViewModel != null)
        {
            calendarViewModel.Nodes.Clear();
            calendarViewModel.SelectedNode = null;
            (calendarViewModel.ListView.DataContext as ListViewModel)?.Calendars.Clear();
            await calendarViewModel.UpdateCalendar();
        }

        var contactViewModel = mainViewModel.ContactView;
        if (contactViewModel != null)
        {
            contactViewModel.Nodes.Clear();
            contactViewModel.SelectedNode = null;
            contactViewModel.Contacts.Clear();
            contactViewModel.FilteredContacts.Clear();
            contactViewModel.SelectedContact = null;
        }

        var taskViewModel = mainViewModel.TaskView;
        if (taskViewModel != null)
        {
            taskViewModel.Nodes.Clear();
            taskViewModel.SelectedNode = null;
            taskViewModel.Tasks.Clear();
            taskViewModel.FilteredTasks.Clear();
            taskViewModel.SelectedTask = null;
        }

        var noteViewModel = mainViewModel.NoteView;
        if (noteViewModel != null)
        {
            noteViewModel.Nodes.Clear();
            noteViewModel.SelectedNode = null;
            noteViewModel.Notes.Clear();
            noteViewModel.FilteredNotes.Clear();
            noteViewModel.SelectedNote = null;
        }
    }

    /// <summary>
    /// Opens the mail search dialog over all mail tree nodes, but only after at least one file has
    /// been loaded into the tree.
    /// </summary>
    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var mailViewModel = DataContext as MailViewModel;
        if (mailViewModel != null)
        {
            if (mailViewModel.Nodes.Count <= 0)
            {
                await MessageBox.ShowAsync(VisualRoot as Window, "Please click on open button to select the folder!", "Message", false, "OK");
                return;
            }
            SearchMailWindow searchMailWindow = new SearchMailWindow();
            SearchMailViewModel searchMailViewModel = new SearchMailViewModel(mailViewModel.Nodes);
            searchMailWindow.DataContext = searchMailViewModel;
            await searchMailWindow.ShowDialog(VisualRoot as Window);
        }
    }

    /// <summary>
    /// Exports only the node whose context menu was clicked, wrapped in a one-item collection;
    /// nodes with a null or empty File are skipped without a message.
    /// </summary>
    private async void ExportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            var selectedNode = menuItem.DataContext as TreeNode;
            if (selectedNode != null)
            {
                if (String.IsNullOrEmpty(selectedNode.File))
                {
                    return;
                }
                var exportWindowViewModel = new ExportWindowViewModel(new ObservableCollection<TreeNode> { selectedNode });
                ExportWindow exportWindow = new() { DataContext = exportWindowViewModel };
                await exportWindow.ShowDialog(VisualRoot as Window);
            }
        }
    }

    /// <summary>
    /// Drops the PST that owns the clicked node and rebuilds the trees from the remaining paths, so
    /// every folder from that file disappears, not just the clicked node.
    /// </summary>
    private async void RemoveNode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            var selectedNode = menuItem.DataContext as TreeNode;
            if (selectedNode != null)
            {
                var mainWindow = VisualRoot as MainWindow;
                try
                {
                    var mainViewModel = mainWindow.DataContext as MainWindowViewModel;
                    if (mainViewModel != null)
                    {
                        // Remove the selected PST file path from the collection
                        if (mainViewModel.PstFilePaths.Contains(selectedNode.File))
                        {
                            mainViewModel.PstFilePaths.Remove(selectedNode.File);

                            // Clear the tree to build the new tree
                            await ClearTree(mainViewModel);

                            // Process all of the PST files to build the tree
                            await RefreshTree(mainViewModel);
                        }
                    }
                }
                catch (Exception exception)
                {
                    await MessageBox.ShowAsync(mainWindow, exception.Message, "Error", false, "OK");
                }
            }
        }
    }

    /// <summary>
    /// Forgets every opened PST and empties all trees without rebuilding; since ClearTree stores a
    /// null last-opened path, the next load opens nothing unless a PST is passed on the command
    /// line.
    /// </summary>
    private async void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = VisualRoot as MainWindow;
        try
        {
            var mainViewModel = mainWindow.DataContext as MainWindowViewModel;
            if (mainViewModel != null)
            {
                // Clear the collection of PST file paths
                mainViewModel.PstFilePaths.Clear();

                // Clear the tree
                await ClearTree(mainViewModel);
            }
        }
        catch (Exception exception)
        {
            await MessageBox.ShowAsync(mainWindow, exception.Message, "Error", false, "OK");
        }
    }
}
