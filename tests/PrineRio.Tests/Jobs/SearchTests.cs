/*
 * Drives the mail search window and its view model over the opened sample, checking which subjects
 * each mix of sender, subject, words, dates and read or attachment flags returns. Found reduces a
 * result to its sorted subjects, and Search presses the window's Search button and waits for the
 * count to show again. The window test goes through controls, while the model tests call
 * SearchCommand directly and await it. Start, Texts, Render and Copy come from the jobs' Program
 * helpers, and Tree, Click, Until and Message come from Ui.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrineRio.Models;
using PrineRio.ViewModels;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// Searching mail, and how its criteria combine.
public class SearchTests
{
    /// <summary>
    /// Sorting with Order makes the comparison independent of the order the search yields messages.
    /// Equal subjects stay as separate entries.
    /// </summary>
    private static string[] Found(SearchMailViewModel model) => model.FilteredMessages.Select(m => m.Message.Subject).Order().ToArray();

    private static async Task<SearchMailViewModel> Search(SearchMailWindow window)
    {
        var model = (SearchMailViewModel)window.DataContext;
        // The flag is cleared before the click so that the wait below only ends once this search
        // has set it again. Without it, the wait would return at once with the previous search's
        // results.
        model.IsCountVisible = false;
        Click(window, "Search");
        // Until polls every 50 ms, keeps waiting while the lambda gives null, and throws
        // TimeoutException after 120 seconds.
        return await Until(() => model.IsCountVisible ? model : null);
    }

    [AvaloniaFact]
    public async Task Job6_SearchMail_FromAndDatesOverCheckedFolders_SelectAllAndClear()
    {
        var window = await Start();
        // The search window opens as a window owned by the main window, so it is found through
        // OwnedWindows once it appears.
        Click(window.View<MailView>(), "Search");
        var search = await Until(() => window.OwnedWindows.OfType<SearchMailWindow>().FirstOrDefault());
        Render();
        // Nothing is checked in the folder tree yet, so the search must refuse before it produces
        // any result.
        Click(search, "Search");
        Assert.Equal("Please select the folders to search in!", await Message(search));

        // Checks the tree node named "sample" through its checkbox, the same way a user would.
        search.GetVisualDescendants().OfType<CheckBox>().First(c => c.DataContext is TreeNode { Name: "sample" }).IsChecked = true;
        var fields = search.GetVisualDescendants().OfType<TextBox>().ToList(); // from, to, subject, words
        fields[0].Text = "alice";
        // Only a sender filter is set, so the result is every message from alice in the checked
        // folder.
        var model = await Search(search);
        Assert.Equal(["Milestone 2", "Quarterly report"], Found(model));
        Assert.Contains("2 Messages Found.", Texts(search));

        var dates = search.GetVisualDescendants().OfType<DatePicker>().ToList();
        // With a range of 1 to 20 May 2024, Quarterly report drops out, and the next step shows it
        // falls on or before 31 March.
        dates[0].SelectedDate = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
        dates[1].SelectedDate = new DateTimeOffset(2024, 5, 20, 0, 0, 0, TimeSpan.Zero); // the To date's own day counts
        await Search(search);
        Assert.Equal(["Milestone 2"], Found(model));
        dates[0].SelectedDate = null; // a To date alone is a bound too
        dates[1].SelectedDate = new DateTimeOffset(2024, 3, 31, 0, 0, 0, TimeSpan.Zero);
        await Search(search);
        Assert.Equal(["Quarterly report"], Found(model));

        // Clears both dates and the sender, so the next search has no criteria left besides the
        // checked folder.
        dates[0].SelectedDate = dates[1].SelectedDate = null;
        fields[0].Text = "";
        await Search(search);
        Assert.Equal(31, model.FilteredMessages.Count); // every mail of the sample
        // Checking "Select all" marks every found message as checked.
        search.GetVisualDescendants().OfType<CheckBox>().First(c => c.Content as string == "Select all").IsChecked = true;
        Assert.All(model.FilteredMessages, m => Assert.True(m.IsChecked));

        fields[0].Text = "alice";
        // The Clear command runs directly, and it resets the typed sender, the results and the
        // count text together.
        search.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Clear").Command.Execute(null);
        Render();
        Assert.Empty(model.FilteredMessages);
        Assert.Equal("", fields[0].Text);
        Assert.DoesNotContain("31 Messages Found.", Texts(search));
    }

    [AvaloniaFact]
    public async Task Search_Stop_EndsTheSearchEarly()
    {
        // Builds the folder tree for the sample only and checks its first root.
        var nodes = await Tree();
        nodes[0].IsChecked = true;
        var model = new SearchMailViewModel(nodes);
        // The search is started without being awaited, so Stop can run while it is still going.
        // IsLoading is already true at this point.
        var searching = model.SearchCommand();
        Assert.True(model.IsLoading);
        model.StopCommand();
        await searching;
        Assert.False(model.IsLoading);
        // The upper bound of 30 is one below the 31 messages a full sample search finds, so the
        // search stopped before the end. Zero is allowed because it may stop before the first
        // match.
        Assert.InRange(model.FilteredMessages.Count, 0, 30);
        // Even after a stop, the count text agrees with the messages actually kept.
        Assert.Equal($"{model.FilteredMessages.Count} Messages Found.", model.ItemsCount);
    }

    [AvaloniaFact]
    public async Task Search_PassesOverAFileGoneFromDisk()
    {
        // Opens a copy of a PST next to the sample and checks both roots, then deletes the copy
        // before searching.
        var gone = Copy("gone.pst");
        var nodes = await Tree(gone, Pst);
        foreach (var root in nodes)
            root.IsChecked = true;
        File.Delete(gone);
        var model = new SearchMailViewModel(nodes) { Subject = "report" };

        await model.SearchCommand();

        Assert.False(model.IsLoading);
        // Both matches come from the sample, because the deleted file adds nothing and does not
        // end the search with an error.
        Assert.Equal("2 Messages Found.", model.ItemsCount);
    }

    [AvaloniaFact]
    public async Task SearchCriteria_OrWithinAField_AndAcrossFields()
    {
        var nodes = await Tree();
        nodes[0].IsChecked = true;
        var model = new SearchMailViewModel(nodes);
        // Reruns the search with the model's current criteria and returns the sorted subjects.
        async Task<string[]> Results() { await model.SearchCommand(); return Found(model); }

        // Names separated by a semicolon are alternatives, so mail from either sender matches.
        model.From = "alice; carol";
        Assert.Equal(["Lunch on Friday", "Milestone 2", "Quarterly report"], await Results());
        // A subject combined with the senders narrows the result, which shows that criteria in
        // different fields must all hold.
        model.Subject = "report";
        Assert.Equal(["Quarterly report"], await Results());
        model.Subject = "";
        // Comma-separated words are alternatives within the words field.
        model.HasWords = "noon, thanks everyone";
        Assert.Equal(["Lunch on Friday", "Milestone 2"], await Results());
        model.From = model.HasWords = "";
        // Unread together with has-attachment matches nothing, while read with has-attachment
        // matches Quarterly report only.
        model.IsUnreadChecked = true;
        model.IsHasAttachmentChecked = true;
        Assert.Empty(await Results());
        model.IsUnreadChecked = false;
        model.IsReadChecked = true;
        Assert.Equal(["Quarterly report"], await Results());
    }
}
