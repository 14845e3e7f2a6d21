/*
 * Checks the rules a folder migration keeps: the migration window's message for each wrong or
 * missing input, a log folder that cannot be created, the date filter, and the incremental re-run
 * that skips what was already sent. DateFilter turns the window's date filter on and sets the
 * first two date pickers, in logical order, as start and end. The runs use Fresh and the test IMAP
 * server, while the validation theory logs to the temp path and never reaches a migration.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Migration;

// The rules the folder migration (job 8, and so 9 to 11) rests on: its checks, the date filter, the incremental run.
public class MigrationRuleTests
{
    private static void DateFilter(Window window, DateTimeOffset? start, DateTimeOffset? end)
    {
        window.FindControl<CheckBox>("DateFilter").IsChecked = true;
        var pickers = window.GetLogicalDescendants().OfType<DatePicker>().ToList();
        pickers[0].SelectedDate = start;
        pickers[1].SelectedDate = end;
    }

    /// <summary>
    /// Each case breaks one input. The fault name doubles as a control name where a text box has
    /// that name, and the other cases change the folders, the log folder, the dates or the
    /// password.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("folders", "Please select at least one folder to export from the folder tree.")]
    [InlineData("textBoxEmail", "Please enter a valid email address.")]
    [InlineData("textBoxPassword", "Please enter the correct password.")]
    [InlineData("imapServer", "Please enter a valid IMAP server address.")]
    [InlineData("imapPort", "Please enter a valid port number")]
    [InlineData("logs", "Please select a location to store logs.")]
    [InlineData("end date", "Please select both start and end dates to apply date filter.")]
    [InlineData("date range", "Please select a valid date range to filter messages by date.")]
    [InlineData("wrong password", "Please check your username / password. If it is Correct then check the settings that need to be enabled")]
    public async Task MigrationWindow_SaysWhatIsWrong(string fault, string message)
    {
        var nodes = await Tree();
        // Only the "folders" case leaves the tree unchecked.
        nodes[0].IsChecked = fault != "folders";
        var window = Export(nodes, fault == "logs" ? null : Path.GetTempPath());
        // Names such as "folders" or "logs" find no text box, so this step only applies to the
        // four named boxes. Those get a blank, and the port box gets a value that is not a number.
        if (window.FindControl<TextBox>(fault) is { } box)
            box.Text = fault == "imapPort" ? "99x" : " ";
        // This password is well formed, so the message comes only when the server refuses the
        // login.
        if (fault == "wrong password")
            window.FindControl<TextBox>("textBoxPassword").Text = "wrong";
        if (fault.Contains("date"))
            DateFilter(window, new DateTimeOffset(2024, 3, 31, 0, 0, 0, TimeSpan.Zero), fault == "end date" ? null : new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero));

        Click(window, "Migrate");

        Assert.Equal(message, await Message(window));
    }

    [AvaloniaFact]
    public async Task LogFolderThatCannotBeMade_EndsWithItsError()
    {
        var logs = Fresh();
        File.WriteAllText(Path.Combine(logs, "NordeLix"), ""); // a file where the log folder goes
        var nodes = await Tree();
        Node(nodes, "Inbox/Projects").IsChecked = true;

        // The message is the text of the error met while creating the log folder.
        Assert.Equal($"The file '{Path.Combine(logs, "NordeLix")}' already exists.", await Migrate(Export(nodes, logs)));
    }

    [AvaloniaFact]
    public async Task DateFilter_SkipsMessagesOutsideTheRange()
    {
        var logs = Fresh();
        var nodes = await Tree();
        var inbox = Node(nodes, "Inbox");
        inbox.IsChecked = true;
        // Unchecks the subfolders so that only the Inbox's own three messages are considered.
        foreach (var sub in inbox.Nodes)
            sub.IsChecked = false;
        var window = Export(nodes, logs);
        DateFilter(window, new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 3, 31, 0, 0, 0, TimeSpan.Zero));

        Assert.Equal(Done, await Migrate(window));

        Assert.Equal(["Lunch on Friday (unread)", "Quarterly report"], ImapServer.Contents()["INBOX"]);
        // Of the three Inbox messages, two fall in March and are migrated, and the third counts as
        // skipped and not as failed.
        Assert.Contains("Folder : Inbox, Migrated Successfully: 2, Failed: 0, Skipped: 1", Log(logs));
    }

    [AvaloniaFact]
    public async Task IncrementalRun_SkipsWhatWasMigrated()
    {
        var logs = Fresh();
        var nodes = await Tree();
        Node(nodes, "Inbox/Projects").IsChecked = true;
        // The first run sends both Projects messages, and the incremental store remembers them.
        Assert.Equal(Done, await Migrate(Export(nodes, logs)));

        Assert.Equal(Done, await Migrate(Export(nodes, logs))); // "Perform incremental migration" is on unless unchecked

        Assert.Equal(["Kickoff notes", "Milestone 2"], ImapServer.Contents()["INBOX/Projects"]);
        // The second run finds nothing new, so the server still holds one copy of each message.
        Assert.Contains("Folder : Projects, Migrated Successfully: 0", Log(logs));
    }
}
