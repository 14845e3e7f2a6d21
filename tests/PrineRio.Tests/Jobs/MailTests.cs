/*
 * Exercises the window that Program.Start opens: opening PST files through a faked picker,
 * reopening the last file or one given on the command line, reading, filtering and paging mail,
 * removing files, and an unreadable file. It also checks the dark-theme HTML conversion, a theme
 * brush and an AND converter directly. List, Subjects and Shows read the message list's items, and
 * Shows waits until the subjects are exactly those given, in that order. QuickFilters opens the
 * flyout of filter controls, and Check ticks one and runs its command. Tests that change the theme
 * or the command line restore them in finally blocks.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using PrineRio.Helpers;
using PrineRio.Helpers.Converters;
using PrineRio.Models;
using PrineRio.ViewModels;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// Open PST files, read and filter mail, remove files; and the rules they rest on.
public class MailTests
{
    private static ListBox List(MailView mail) => mail.FindControl<ListBox>("ListView");

    /// <summary>
    /// Reads the bound MessageInfo items rather than the rendered texts, so every loaded message
    /// counts, shown or not.
    /// </summary>
    private static string[] Subjects(MailView mail) => List(mail).Items.Cast<MessageInfo>().Select(m => m.Subject).ToArray();

    private static async Task Shows(MailView mail, params string[] subjects) =>
        await Until(() => Subjects(mail).SequenceEqual(subjects) ? mail : null, 10);

    [AvaloniaFact]
    public async Task Job2_OpenPstFiles_EachFileBecomesARootInAllFiveTrees()
    {
        // A copy of the sample named Archive.pst in a new temp folder, so the second root is
        // called Archive.
        var archive = Copy("Archive.pst");
        // An empty path is saved as the file to reopen, and Start does not wait for a file to
        // load.
        var window = await Start("");
        // Replaces the window's storage provider with a fake whose OpenFilePickerAsync returns
        // these paths, so Open gets both files without a dialog.
        Picker.Answer(window, Pst, archive);
        Click(window.View<MailView>(), "Open");
        // Two roots in the notes tree means both files have reached the views.
        await Until(() => window.Model().NoteView.Nodes.Count == 2 ? window : null);
        Assert.All(Roots(window), roots => Assert.Equal(["sample", "Archive"], roots));
        Assert.Equal(archive, window.Model().CalendarView.SelectedNode.File); // the calendar of the file opened last, as in the mail view
        window.Close();

        // The last opened file is reopened at the next start.
        window = await Launch();
        await Until(() => window.Model().NoteView.Nodes.Count == 1 ? window : null);
        Assert.All(Roots(window), roots => Assert.Equal(["Archive"], roots));
        window.Close();

        // A .pst path on the command line is opened instead.
        var args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
        var before = args.GetValue(null);
        args.SetValue(null, new[] { "PrineRio", Pst });
        try
        {
            window = await Launch();
            await Until(() => window.Model().NoteView.Nodes.Count == 1 ? window : null);
            // The command-line path wins over the saved Archive path.
            Assert.All(Roots(window), roots => Assert.Equal(["sample"], roots));
        }
        finally { args.SetValue(null, before); }
    }

    [AvaloniaFact]
    public async Task Job3_ReadMail_ListAndChosenMessage()
    {
        var window = await Start();
        var mail = window.View<MailView>();
        var list = List(mail);
        // Skip(1) drops the root name; folder names alternate with their item counts.
        Assert.Equal(["Inbox", "3", "Projects", "2", "Newsletters", "25", "Sent Items", "1", "Deleted Items", "0"], Texts(mail.FindControl<TreeView>("FolderTree")).Skip(1));
        Assert.Equal(["AS", "Alice Smith", "Quarterly report", "5 Mar 2024", "CJ", "Carol Jones", "Lunch on Friday", "12 Mar 2024", "EA", "Eve Adams", "Café menu ünïcode", "2 Apr 2024"], Texts(list));
        // Only the unread message, Carol's, shows sender and subject in bold.
        Assert.Equal(["Carol Jones", "Lunch on Friday"], list.GetVisualDescendants().OfType<TextBlock>().Where(t => t.FontWeight == FontWeight.Bold).Select(t => t.Text));
        Assert.Single(list.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>(), p => p.IsEffectivelyVisible); // the attachment clip
        Assert.Single(list.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>(), e => e.IsEffectivelyVisible); // the unread dot

        // The first message is shown: sender, recipients, date, attachments and body.
        var shown = Texts(mail).Except(Texts(list)).ToList();
        Assert.Contains("Alice Smith <alice@example.com>", shown);
        Assert.Contains("To: Bob Brown", shown);
        // 9:15 AM is the first message's time, written apart from its date.
        Assert.Contains("9:15 AM", shown);
        Assert.Contains("report.txt", shown);
        Assert.Contains(shown, t => t.Contains("Please find the Q1 report attached. Revenue is up 4%."));

        list.SelectedIndex = 1; // a plain-text body keeps its line breaks
        Assert.Contains("Hi Bob,\r\n\r\nLunch on Friday at noon? Dave is coming too.\r\n\r\nCarol", Texts(mail));

        list.SelectedIndex = 2;
        shown = Texts(mail).Except(Texts(list)).ToList();
        Assert.Contains("Eve Adams <eve@example.net>", shown);
        Assert.DoesNotContain("report.txt", shown);
        // The non-ASCII characters of the body arrive intact.
        Assert.Contains(shown, t => t.Contains("Today at the café: crème brûlée, smørrebrød and ünïcode soup ☕"));

        // In the dark theme the body is recoloured.
        var viewer = window.Model().MailView.MailViewer;
        // In the light theme the HTML has no background-color.
        Assert.DoesNotContain("background-color", viewer.HtmlContent);
        Avalonia.Application.Current.RequestedThemeVariant = ThemeVariant.Dark;
        try
        {
            // The selection moves from message 2 to message 1, so the body is rebuilt under the
            // dark theme before HtmlContent is read.
            list.SelectedIndex = 1;
            Render();
            Assert.Contains("background-color", viewer.HtmlContent);
            Assert.Contains("Lunch on Friday at noon? Dave is coming too.", viewer.HtmlContent);
        }
        finally { Avalonia.Application.Current.RequestedThemeVariant = ThemeVariant.Default; }
    }

    // The quick filters of the mail list, as the flyout beside the search box shows them.
    private static Control[] QuickFilters(MailView mail)
    {
        // The filters are an attached flyout on the Border with the "Quick filters" tooltip; it is
        // shown and rendered before its panel's children are read.
        var border = mail.GetVisualDescendants().OfType<Border>().First(b => ToolTip.GetTip(b) as string == "Quick filters");
        FlyoutBase.ShowAttachedFlyout(border);
        Render();
        return ((Panel)((Flyout)FlyoutBase.GetAttachedFlyout(border)).Content).Children.ToArray();
    }

    private static void Check(Control[] filters, string name)
    {
        // Sets IsChecked as a click would, then runs the box's command itself, since no click
        // event is raised.
        var box = filters.OfType<CheckBox>().First(c => c.Content as string == name);
        box.IsChecked = true;
        box.Command.Execute(null);
    }

    [AvaloniaFact]
    public async Task Job4_FilterMail_TextUnreadAndClear()
    {
        var window = await Start();
        var mail = window.View<MailView>();
        var search = mail.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "Search mail...");
        // "carol" matches the sender Carol Jones; an empty text brings back the folder's three
        // messages.
        search.Text = "carol";
        await Shows(mail, "Lunch on Friday");
        search.Text = "";
        await Shows(mail, "Quarterly report", "Lunch on Friday", "Café menu ünïcode");

        var filters = QuickFilters(mail);
        Check(filters, "Unread");
        await Shows(mail, "Lunch on Friday");
        filters.OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); // Clear filters
        await Shows(mail, "Quarterly report", "Lunch on Friday", "Café menu ünïcode");

        // Typing fast: each letter starts a load, and the list shows the last text's messages once.
        foreach (var text in new[] { "c", "ca", "car", "caro", "carol" })
            search.Text = text;
        // Shows returns on the first matching list; the recheck after 500 ms confirms no late load
        // from an earlier letter replaced or extended it.
        await Shows(mail, "Lunch on Friday");
        await Task.Delay(500);
        Assert.Equal(["Lunch on Friday"], Subjects(mail));

        // The model's clear-filters command clears the text and the quick filters, and lists the folder once.
        Check(filters, "Has attachments");
        // With "carol" still typed and Has attachments ticked, nothing matches, because Lunch on
        // Friday has no attachment; an empty list shows both filters apply together.
        await Until(() => Subjects(mail).Length == 0 ? mail : null, 10);
        // Runs the model's command directly and awaits it, without going through the flyout's
        // button.
        await window.Model().MailView.ClearFiltersCommandCommand.ExecuteAsync(null);
        await Task.Delay(500);
        Assert.Equal(["Quarterly report", "Lunch on Friday", "Café menu ünïcode"], Subjects(mail));
        Assert.Equal("", search.Text);

        // Choosing another folder clears the filter text and lists that folder once.
        search.Text = "alice";
        await Shows(mail, "Quarterly report");
        var model = window.Model().MailView;
        // The folder is chosen through the model's SelectedNode, as the tree would set it.
        model.SelectedNode = model.Nodes[0].Nodes[0].Nodes.Single(n => n.Name == "Projects");
        await Shows(mail, "Kickoff notes", "Milestone 2");
        await Task.Delay(500);
        Assert.Equal(["Kickoff notes", "Milestone 2"], Subjects(mail));
        Assert.Equal("", search.Text);
    }

    [AvaloniaFact]
    public async Task QuickFilters_ReadAndAttachments()
    {
        var window = await Start();
        var mail = window.View<MailView>();
        var filters = QuickFilters(mail);
        Check(filters, "Has attachments");
        // Quarterly report is the only message carrying an attachment.
        await Shows(mail, "Quarterly report");
        filters.OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Shows(mail, "Quarterly report", "Lunch on Friday", "Café menu ünïcode");
        Check(filters, "Unread");
        await Shows(mail, "Lunch on Friday");
        Check(filters, "Read"); // read and unread exclude each other
        // Ticking Read after Unread unticks Unread and lists the two read messages.
        await Shows(mail, "Quarterly report", "Café menu ünïcode");
        Assert.False(filters.OfType<CheckBox>().First(c => c.Content as string == "Unread").IsChecked);
    }

    [AvaloniaFact]
    public async Task MailList_PagesOf20_AlsoWhenFiltered()
    {
        var window = await Start();
        var mail = window.View<MailView>();
        var model = window.Model().MailView;
        model.SelectedNode = model.Nodes[0].Nodes[0].Nodes.Single(n => n.Name == "Newsletters");
        // The first page holds 20 of the folder's 25 messages.
        await Until(() => Subjects(mail).Length == 20 ? mail : null, 10);
        Assert.Equal("Newsletter 20", Subjects(mail)[19]);
        // The button's command loads the remaining 5.
        mail.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Load 20 more").Command.Execute(null);
        await Until(() => Subjects(mail).Length == 25 ? mail : null, 10);
        await model.LoadMoreCommandCommand.ExecuteAsync(null); // nothing left: no repeats
        // Names are two-digit numbered, for example 7 gives "Newsletter 07", in order and without
        // duplicates.
        Assert.Equal(Enumerable.Range(1, 25).Select(i => $"Newsletter {i:00}"), Subjects(mail));

        Check(QuickFilters(mail), "Unread"); // 15 unread, 5 of them past the first 20 messages
        // The filter runs over the whole folder rather than over the loaded page, so all 15 unread
        // messages show, the last being Newsletter 25.
        await Until(() => Subjects(mail).Length == 15 ? mail : null, 10);
        Assert.Equal("Newsletter 25", Subjects(mail)[14]);
    }

    [AvaloniaFact]
    public async Task Job5_RemoveOnePst_ThenClearAll()
    {
        var window = await Start();
        // The sample is already open from Start; the picker adds only the Archive copy.
        Picker.Answer(window, Copy("Archive.pst"));
        var mail = window.View<MailView>();
        Click(mail, "Open");
        await Until(() => window.Model().NoteView.Nodes.Count == 2 ? window : null);

        // Picks the tree row of the sample root that carries the context menu holding Remove.
        var root = mail.FindControl<TreeView>("FolderTree").GetVisualDescendants().OfType<StackPanel>().First(p => p.DataContext is TreeNode { Name: "sample" } && p.ContextMenu != null);
        root.ContextMenu.Open(root);
        // Raises Click on the Remove item while the menu is open, then closes the menu.
        root.ContextMenu.Items.OfType<MenuItem>().First(i => i.Header as string == "Remove").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        root.ContextMenu.Close();
        await Until(() => window.Model().NoteView.Nodes.Count == 1 ? window : null);
        Assert.All(Roots(window), roots => Assert.Equal(["Archive"], roots));

        var model = window.Model();
        var calendarList = (ListViewModel)model.CalendarView.ListView.DataContext;
        // Before clearing, each view holds Archive's items, so the empty collections asserted
        // after Clear are caused by it.
        Assert.NotEmpty(calendarList.FilteredCalendars);
        Assert.NotEmpty(model.ContactView.FilteredContacts);
        Assert.NotEmpty(model.TaskView.FilteredTasks);
        Assert.NotEmpty(model.NoteView.FilteredNotes);

        Click(window.View<MailView>(), "Clear");
        await Until(() => window.Model().NoteView.Nodes.Count == 0 ? window : null);
        Assert.All(Roots(window), Assert.Empty);
        Assert.Empty(Subjects(mail));
        // The closed files' items are gone from the other views too.
        Assert.Empty(calendarList.FilteredCalendars);
        Assert.Empty(model.ContactView.FilteredContacts);
        Assert.Null(model.ContactView.SelectedContact);
        Assert.Empty(model.TaskView.FilteredTasks);
        Assert.Null(model.TaskView.SelectedTask);
        Assert.Empty(model.NoteView.FilteredNotes);
        Assert.Null(model.NoteView.SelectedNote);
    }

    // The look: the mail body's dark theme keeps backgrounds and text colours apart; the theme's own brushes; the AND converter.
    [AvaloniaFact]
    public async Task Look_DarkThemeBodies_ThemeBrushes_AndConverter()
    {
        // PSTHelper rewrites inline background and text colours to the given ones, each marked
        // !important and ended with a semicolon.
        var dark = PSTHelper.ConvertToDarkTheme("<html><head></head><body><p style=\"background-color:#ffffff;color:#000000\">Hi</p></body></html>", "#1E1E1E", "#EEEEEE", "#444444");
        Assert.Contains("<p style=\"background-color:#1E1E1E!important;color:#EEEEEE!important;\">Hi</p>", dark);
        // ThemeHelper leaves the background-color #000000 as it was and swaps only the text colour
        // #333333 for #EEEEEE.
        dark = ThemeHelper.ConvertToDarkTheme("<div style=\"background-color:#000000;color:#333333\">Hi</div>", "#1E1E1E", "#EEEEEE");
        Assert.Contains("<div style=\"background-color:#000000;color:#EEEEEE\">Hi</div>", dark);

        Assert.Equal(Colors.White, (await ColorHelper.GetSystemColorsAsync())["SystemControlBackgroundAltHighBrush"].Color); // the light theme's, not the dark one's

        var and = new AndBooleanMultiConverter();
        // True only when both values are true: (true, true) gives true, while (true, false) and
        // (false, false) give false.
        Assert.Equal([true, false, false], new[] { new object[] { true, true }, [true, false], [false, false] }.Select(v => (bool)and.Convert(v, typeof(bool), null, null)));
    }

    [AvaloniaFact]
    public async Task NotAPst_GivesAnErrorMessage_AndTheProgramGoesOn()
    {
        // A text file with a .pst name in a new temp folder.
        var notPst = Path.Combine(Directory.CreateTempSubdirectory("prinerio-pst").FullName, "notes.pst");
        File.WriteAllText(notPst, "These are notes, not a PST file.");
        var window = await Start(notPst);
        // Start does not wait for a file here; this waits for the first MessageBox the window
        // owns.
        var box = await Until(() => window.OwnedWindows.OfType<MessageBox>().FirstOrDefault());
        Assert.Equal("Error", box.Title);
        // The message names the file by its name only, without its folder.
        Assert.Equal("The file \"notes.pst\" is not a PST or OST file.", await Message(window));
        Assert.All(Roots(window), Assert.Empty);

        // After the error the program still opens a real file picked through Open.
        Picker.Answer(window, Pst);
        Click(window.View<MailView>(), "Open");
        await Until(() => window.Model().NoteView.Nodes.Count == 1 ? window : null);
        Assert.All(Roots(window), roots => Assert.Equal(["sample"], roots));
    }
}
