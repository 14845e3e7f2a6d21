/*
 * Checks the contacts, tasks and notes tabs on the sample: folder-tree counts, list rows, the
 * details panel and the filter box. The last test deletes the opened file and checks that the
 * views list nothing and report the missing file in a message. Details are read as the view's
 * visible texts minus those of its list, so a value found there is not a list row.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrineRio.Models;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// The contacts, tasks and notes views on the sample.
public class ContactTaskNoteTests
{
    /// <summary>
    /// Takes the first TextBox in visual order as the view's filter box.
    /// </summary>
    private static void Filter(Control view, string text) => view.GetVisualDescendants().OfType<TextBox>().First().Text = text;

    private static ListBox List(Control view) => view.GetVisualDescendants().OfType<ListBox>().First();

    [AvaloniaFact]
    public async Task Job13_Contacts_SortedByName_FilterAndDetails()
    {
        var view = (await Start()).View<ContactView>();
        Assert.Equal(["sample", "Contacts", "3"], Texts(view.FindControl<TreeView>("ContactsFolderTree")));
        // Rows show initials, name and phone, ordered by name; Zed Young has no phone, so his row
        // gives two texts.
        Assert.Equal(["AS", "Alice Smith", "+1 555 0103", "BB", "Bob Brown", "+1 555 0203", "ZY", "Zed Young"], Texts(List(view)));
        // With no selection made, the details are those of the first contact, Alice Smith.
        var details = Texts(view).Except(Texts(List(view))).ToList();
        Assert.Contains("Example Corp", details);
        Assert.Contains("+1 555 0101", details);
        Assert.Contains("alice@example.com", details);

        // "young" matches "Zed Young" despite the case; selecting row 0 of the filtered list swaps
        // the details to Zed's, so Alice's company is gone.
        Filter(view, "young");
        Assert.Equal(["ZY", "Zed Young"], Texts(List(view)));
        List(view).SelectedIndex = 0;
        details = Texts(view).Except(Texts(List(view))).ToList();
        Assert.Contains("zed@example.net", details);
        Assert.DoesNotContain("Example Corp", details);
    }

    [AvaloniaFact]
    public async Task Job14_Tasks_DatesAndCompletion()
    {
        var view = (await Start()).View<TaskView>();
        Assert.Equal(["sample", "Tasks", "3"], Texts(view.FindControl<TreeView>("TasksFolderTree")));
        // Plan offsite has no due date, so its row has no "Due" text.
        Assert.Equal(["File taxes", "Due 15 Apr 2024", "Renew passport", "Due 30 Jun 2024", "Plan offsite"], Texts(List(view)));
        var details = Texts(view).Except(Texts(List(view))).ToList();
        // From "Start date" on, the details are label and value pairs of the first task, File
        // taxes, which is complete.
        Assert.Equal(["Start date", "1 Mar 2024", "Due date", "15 Apr 2024", "Status", "Complete", "Completed"], details.Skip(details.IndexOf("Start date")));
        // The row check boxes follow list order, so only File taxes is ticked.
        Assert.Equal([true, false, false], List(view).GetVisualDescendants().OfType<CheckBox>().Select(c => c.IsChecked == true));
        // The single "Completed" box in the details is kept as one reference and is expected to
        // turn unticked once Renew passport is selected.
        var completed = view.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Completed");
        Assert.True(completed.IsChecked);

        Filter(view, "passport");
        List(view).SelectedIndex = 0;
        Assert.Contains("30 Jun 2024", Texts(view).Except(Texts(List(view))));
        Assert.False(completed.IsChecked);
    }

    [AvaloniaFact]
    public async Task Job15_Notes_FilterAndBody()
    {
        var view = (await Start()).View<NoteView>();
        Assert.Equal(["sample", "Notes", "2"], Texts(view.FindControl<TreeView>("NotesFolderTree")));
        Assert.Equal(2, Texts(view).Count(t => t == "guest network: example-guest")); // in the list and in the details

        Filter(view, "idea");
        List(view).SelectedIndex = 0;
        // The list row joins the body's lines without a break, so "archive" and "2." run together,
        // while the details keep the "\n".
        Assert.Equal(["Ideas", "1. migrate archive2. tidy folders", "14 Feb 2024"], Texts(List(view))); // the list shows the body on one line
        Assert.Contains("1. migrate archive\n2. tidy folders", Texts(view));
    }

    [AvaloniaFact]
    public async Task PstRemovedFromDisk_ViewsShowNothingAndSayWhy()
    {
        // A copy is deleted, so the shared sample file stays in place for other tests.
        var pst = Copy("sample.pst");
        var window = await Start(pst);
        var model = window.Model();
        // Waiting until mail and notes are loaded lets the views read the file before it is
        // deleted.
        await Until(() => model.MailView.HasMessages && model.NoteView.Nodes.Count == 1 ? window : null);
        File.Delete(pst);

        // The mail list of another folder stays empty.
        var mail = window.View<MailView>();
        model.MailView.SelectedNode = model.MailView.Nodes[0].Nodes[0].Nodes.Single(n => n.Name == "Projects");
        // An empty list is the expected outcome, so there is no text to wait for; the fixed delay
        // gives the folder load time to finish before asserting.
        await Task.Delay(500);
        Render();
        Assert.Empty(mail.FindControl<ListBox>("ListView").Items);

        // The contacts, tasks and notes views, shown for the first time, say that the file is gone, and list nothing.
        foreach (var view in new Func<Control>[] { () => window.View<ContactView>(), () => window.View<TaskView>(), () => window.View<NoteView>() })
        {
            // Calling the lambda selects that view's tab; each view must list nothing and show the
            // missing-file exception text as its message.
            Assert.Empty(List(view()).Items);
            Assert.Equal($"Could not find file '{pst}'.", await Message(window));
        }
        // After the three messages, no MessageBox owned by the window is still visible.
        Assert.DoesNotContain(window.OwnedWindows.OfType<MessageBox>(), b => b.IsVisible);
    }
}
