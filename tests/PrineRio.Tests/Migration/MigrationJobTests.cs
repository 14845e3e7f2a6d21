/*
 * Runs whole migration jobs through the program's windows against the test IMAP server, then
 * checks what reached the server, the log files and the migration history. Each job starts with
 * Fresh, which empties the server, moves the history store to a new folder and returns a new log
 * folder, so jobs do not see each other's results. Export or Ready fills in the test account and
 * log folder, Migrate presses Migrate and returns the final message, and ImapServer.Contents reads
 * back each folder's sorted subjects with unread marks. Job19 uses no window, so it is a plain
 * Fact instead of an AvaloniaFact.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrineRio.Helpers;
using PrineRio.Services;
using PrineRio.ViewModels;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Migration;

// One test a job: the program's windows against the tests' Dovecot.
public class MigrationJobTests
{
    [AvaloniaFact]
    public async Task Job7_MigrateSearchResults_IntoNordeLix()
    {
        // Must run first: it empties the server and history that the asserts below compare
        // against.
        var logs = Fresh();
        // Searches every PST root for the subject "report" and checks only the first root.
        var search = new SearchMailViewModel(await Tree()) { Subject = "report" };
        search.Nodes[0].IsChecked = true;
        var window = new SearchMailWindow { DataContext = search };
        window.Show();
        Click(window, "Search");
        // The same wait Search uses in SearchTests, but done inline because this window is built
        // here and not opened from the main window.
        await Until(() => search.IsCountVisible ? search : null);
        Assert.Equal("2 Messages Found.", search.ItemsCount);
        // Every found message is selected, so Export carries both of them.
        search.SelectAll = true;
        Click(window, "Export");
        var export = Ready(await Until(() => window.OwnedWindows.OfType<SelectedExportWindow>().FirstOrDefault()), logs);

        // Search results go into one server folder named NordeLix instead of keeping their source
        // folders.
        Assert.Equal("Your data has been exported successfully at the specified location inside the folder named 'NordeLix'.", await Migrate(export));

        Assert.Equal(["Quarterly report", "Re: Quarterly report"], ImapServer.Contents()["NordeLix"]);
        // The log counts both selected messages as migrated and none as failed.
        Assert.Contains("Migrated Successfully: 2, Failed: 0", Log(logs));
    }

    [AvaloniaFact]
    public async Task Job8_MigrateFolders_RecreatesTheTreeOnTheServer()
    {
        var logs = Fresh();
        var nodes = await Tree();
        nodes[0].IsChecked = true;
        // A class handler catches any MessageBox that opens, including one that has no owner
        // window. Disposing the handler at the end of the test removes it.
        MessageBox shown = null;
        using var watch = Window.WindowOpenedEvent.AddClassHandler<MessageBox>((box, _) => shown = box);
        // The first migration window only serves to be cancelled, and the real run uses a second,
        // fresh one.
        var cancelled = Export(nodes, logs);
        var email = cancelled.FindControl<TextBox>("textBoxEmail");
        email.Text = "carol@example.org";
        email.RaiseEvent(new RoutedEventArgs(TextBox.LostFocusEvent)); // the Cancel click leaves the box: its server lookup starts
        Click(cancelled, "Cancel");
        // The lookup ends after its window has closed: its message is shown on its own, and the program goes on.
        Assert.StartsWith("Failed to get IMAP Server name", (await Until(() => shown)).FindControl<TextBlock>("tbkMessage").Text);
        shown.Close();

        // Checking the first root migrates its whole tree: Inbox becomes INBOX, its subfolders sit
        // below it, and the other top folders keep their names.
        Assert.Equal(Done, await Migrate(Export(nodes, logs)));

        var server = ImapServer.Contents();
        Assert.Equal(["Deleted Items", "INBOX", "INBOX/Newsletters", "INBOX/Projects", "Sent Items"], server.Keys.Order());
        // The unread state carries over, so only Lunch on Friday still shows as unread on the
        // server.
        Assert.Equal(["Café menu ünïcode", "Lunch on Friday (unread)", "Quarterly report"], server["INBOX"]);
        Assert.Equal(["Kickoff notes", "Milestone 2"], server["INBOX/Projects"]);
        Assert.Equal(20, server["INBOX/Newsletters"].Length); // demo: 20 of the folder's 25
        Assert.Equal(10, server["INBOX/Newsletters"].Count(s => s.EndsWith("(unread)")));
        Assert.Equal(["Re: Quarterly report"], server["Sent Items"]);
        var log = Log(logs);
        // The log has one line per folder with its success, failure and skip counts, followed by a
        // closing marker.
        Assert.Contains("Folder : Inbox, Migrated Successfully: 3, Failed: 0, Skipped: 0", log);
        Assert.Contains("Folder : Newsletters, Migrated Successfully: 20, Failed: 0, Skipped: 0", log);
        Assert.Contains("[ Migration Completed! ]", log);
    }

    [AvaloniaFact]
    public async Task Job9_ExportFromTheFolderMenu_MigratesThatFolder()
    {
        var logs = Fresh();
        // Hosts a MailView in a plain window so the folder tree's context menu can be reached as a
        // user reaches it.
        var mail = new MailViewModel(new PSTDataService(), new SettingsService());
        await mail.PopulateTree(Pst);
        var main = new Window { Content = new MailView { DataContext = mail } };
        main.Show();
        var projects = Node(mail.Nodes, "Inbox/Projects");
        // The folder's row is the StackPanel bound to the Projects node that carries the context
        // menu.
        var folder = main.GetVisualDescendants().OfType<StackPanel>().First(p => p.DataContext == projects && p.ContextMenu != null);
        var menu = folder.ContextMenu;
        // The menu is opened on the folder before its Export item is clicked, as a right-click
        // would do.
        menu.Open(folder);
        menu.Items.OfType<MenuItem>().First(m => (string)m.Header == "Export").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var window = Ready(await Until(() => main.OwnedWindows.OfType<ExportWindow>().FirstOrDefault()), logs);
        // Projects is checked only after the export window exists, and that check is what the run
        // migrates.
        projects.IsChecked = true;

        Assert.Equal(Done, await Migrate(window));

        var server = ImapServer.Contents();
        Assert.Equal(["INBOX", "INBOX/Projects"], server.Keys.Order());
        Assert.Equal(["Kickoff notes", "Milestone 2"], server["INBOX/Projects"]);
        // Migrating a subfolder creates its parent INBOX, but no Inbox messages are copied.
        Assert.Empty(server["INBOX"]);
    }

    [AvaloniaFact]
    public async Task Job10_History_ListsThePastMigrationAndDeletesIt()
    {
        var logs = Fresh();
        var nodes = await Tree();
        Node(nodes, "Inbox/Projects").IsChecked = true;
        // One finished migration of Projects gives the single history row read below.
        Assert.Equal(Done, await Migrate(Export(nodes, logs)));

        var window = new HistoryWindow();
        window.Show();
        var history = (HistoryWindowViewModel)window.DataContext;
        // SingleOrDefault gives null while no row has arrived yet, so Until keeps waiting, and it
        // throws if more than one row appears.
        var row = await Until(() => history.IsLoading ? null : history.HistoryCollection.SingleOrDefault());

        // The row records the sample's name, the account, the 31 items in the PST, and the 2
        // migrated Projects messages with none skipped or failed.
        Assert.Equal(("sample.pst", "test", 31, 2, 0, 0), (row.PstFileName, row.UserEmail, row.TotalItems, row.SuccessCount, row.SkippedCount, row.FailedCount));
        Assert.Equal(DateTime.Today, row.Date?.Date);
        Assert.Contains("Folder : Projects, Migrated Successfully: 2", File.ReadAllText(row.LogFilePath));
        // Deleting a row removes it from the list and also deletes its stored data folder.
        await history.DeleteHistoryCommand.ExecuteAsync(row);
        Assert.Empty(history.HistoryCollection);
        Assert.False(Directory.Exists(row.DbFolderPath));
    }

    [AvaloniaFact]
    public async Task Job11_RetryFromHistory_MigratesTheFailedItems()
    {
        var logs = Fresh();
        // A copy is used so that the file can be moved away and back later without touching the
        // shared sample.
        var pst = Jobs.Program.Copy("sample.pst");
        var nodes = await Tree(pst);
        Node(nodes, "Inbox/Projects").IsChecked = true;
        // While Projects refuses new messages, both of its messages fail, yet the run still ends
        // with the Done message.
        ImapServer.Refuse("Projects", true);
        Assert.Equal(Done, await Migrate(Export(nodes, logs)));
        ImapServer.Refuse("Projects", false);
        Assert.Contains("Folder : Projects, Migrated Successfully: 0, Failed: 2", Log(logs));

        var window = new HistoryWindow();
        window.Show();
        var history = (HistoryWindowViewModel)window.DataContext;
        var row = await Until(() => history.IsLoading ? null : history.HistoryCollection.SingleOrDefault());
        Assert.Equal(2, row.FailedCount);
        async Task Retry()
        {
            // The retry button is the visible button whose command parameter is this row. Until
            // waits because the button may not be shown yet.
            var retry = await Until(() => window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.CommandParameter == row && b.IsEffectivelyVisible));
            retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var login = await Until(() => window.OwnedWindows.OfType<HistoryLoginWindow>().FirstOrDefault());
            await Message(login); // the account "test" is no address: the server lookup asks for the server by hand
            Fill(login);
            Click(login, "Migrate");
        }

        // The PST moved away since the migration: the retry says so, and the program goes on.
        File.Move(pst, pst + ".moved");
        // The retry fails on the missing file and leaves the failed count at 2.
        await Retry();
        Assert.Equal($"Could not find file '{pst}'.", await Message(window));
        Assert.Equal(2, row.FailedCount);
        File.Move(pst + ".moved", pst);

        await Retry();
        // Waits up to 30 seconds for the retry to clear the failures and finish processing.
        await Until(() => row.FailedCount == 0 && !row.IsFailedProcessing ? row : null, 30);
        Assert.Equal(2, row.SuccessCount);
        Assert.Equal(["Kickoff notes", "Milestone 2"], ImapServer.Contents()["INBOX/Projects"]);
    }

    [Fact]
    public async Task Job19_ServerLookups_AnswerWhatNeedsNoNetwork()
    {
        // Known providers and the finder's fixed answers come before any network step; these domains never reach it.
        Assert.Equal("imap.gmail.com", await ImapServerFinder.FindImapServerAsync("ann@gmail.com"));
        // example.org gets mail.example.org with no network step involved.
        Assert.Equal("mail.example.org", await ImapServerFinder.FindImapServerAsync("ann@example.org"));
        // An account with no domain part is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => ImapServerFinder.FindImapServerAsync("ann"));
        Assert.Equal("", await ImapDiscovery.GetImapServerAsync("ann")); // no domain: the windows ask for the server by hand
    }
}
