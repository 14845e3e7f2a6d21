using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrineRio.Models;
using PrineRio.Services;
using PrineRio.ViewModels;
using PrineRio.Views;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// The program as a user starts it: the main window as App builds it, the last opened file (settings.json) reopened.
public static class Program
{
    /// <summary>
    /// Saves the file to reopen (the shared sample when none is given) and closes the licence
    /// offer, which leaves the program in demo mode. Only for the sample does it wait until the
    /// file is open; a caller's own path is not waited for.
    /// </summary>
    public static async Task<MainWindow> Start(string lastFile = null)
    {
        await new SettingsService().SaveLastOpenedFilePathAsync(lastFile ?? Pst);
        var window = await Launch();
        // Launch has already waited for this window, so there is exactly one.
        window.OwnedWindows.OfType<OnlineLicenseWindow>().Single().Close();
        if (lastFile == null) // the file is open in all five views
            await Until(() => window.Model().MailView.HasMessages && window.Model().NoteView.Nodes.Count == 1 ? window : null);
        return window;
    }

    // Shows the main window and waits for the licence window it offers while unlicensed, and for the mail view's settings read.
    public static async Task<MainWindow> Launch()
    {
        var settings = new Settings();
        var window = new MainWindow { DataContext = new MainWindowViewModel(new PSTDataService(), settings) };
        App.TopLevel = window;
        window.Show();
        await Until(() => window.OwnedWindows.OfType<OnlineLicenseWindow>().FirstOrDefault());
        // The mail view reads the last opened file once on start. Waiting for that read and its
        // handling keeps it from running into the test's first click.
        settings.Finish(1);
        return window;
    }

    public static MainWindowViewModel Model(this MainWindow window) => (MainWindowViewModel)window.DataContext;

    /// <summary>
    /// The order is the tab order, so a type's index here is its tab's index.
    /// </summary>
    private static readonly Type[] Views = [typeof(MailView), typeof(CalendarView), typeof(ContactView), typeof(TaskView), typeof(NoteView)];

    // Chooses the view's tab and returns the view.
    public static T View<T>(this MainWindow window) where T : Control => (T)Tab(window, Array.IndexOf(Views, typeof(T)));

    /// <summary>
    /// Reads are counted before switching. Selecting the mail tab from another tab starts one more
    /// read, so Finish waits for it. Example: with 1 read done and tab 2 shown, choosing tab 0
    /// waits until the second read is done.
    /// </summary>
    private static Control Tab(MainWindow window, int index)
    {
        var tabs = (TabControl)window.Content;
        var settings = (Settings)window.Model().MailView._settingsService;
        var reads = settings.Reads + (index == 0 && tabs.SelectedIndex != 0 ? 1 : 0); // the mail view reads the settings each time it is shown
        tabs.SelectedIndex = index;
        settings.Finish(reads);
        return (Control)((TabItem)tabs.Items[index]).Content;
    }

    // The root nodes in the folder trees of the five views.
    public static string[][] Roots(MainWindow window) => Views.Select((_, i) =>
        Tab(window, i).GetVisualDescendants().OfType<TreeView>().First().Items.Cast<TreeNode>().Select(n => n.Name).ToArray()).ToArray();

    public static string Copy(string name)
    {
        // Each copy gets its own new temp directory, so the same name can be copied again without
        // a clash.
        var path = Path.Combine(Directory.CreateTempSubdirectory("prinerio-pst").FullName, name);
        File.Copy(Pst, path);
        return path;
    }

    public static void Render()
    {
        // Runs queued work, ticks the render timer so that layout and visibility update, then runs
        // the work that the tick queued.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    // The texts a user sees in a control.
    public static List<string> Texts(Control control)
    {
        Render();
        // A TextBlock built from inlines has its Run texts joined; other inline kinds add nothing.
        // Empty texts are dropped.
        return control.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Inlines?.Count > 0 ? string.Concat(t.Inlines.OfType<Run>().Select(r => r.Text)) : t.Text)
            .Where(t => !string.IsNullOrEmpty(t)).ToList();
    }
}

// The program's settings service, counting the reads that the mail view starts, so that a test can let them finish before its next click.
public class Settings : ISettingsService
{
    private readonly SettingsService _settings = new();
    private Task _read = Task.CompletedTask;

    public int Reads { get; private set; }

    public Task<string> GetLastOpenedFilePathAsync()
    {
        Reads++;
        var read = _settings.GetLastOpenedFilePathAsync();
        // Only the latest read is kept, and Finish waits on that one.
        _read = read;
        return read;
    }

    public Task SaveLastOpenedFilePathAsync(string filePath) => _settings.SaveLastOpenedFilePathAsync(filePath);

    // Runs the program's queued work until that many reads are made and done, with what the mail view does with their answer.
    public void Finish(int reads)
    {
        // Never returns if the mail view makes fewer reads than asked for.
        while (Reads < reads || !_read.IsCompleted)
            Dispatcher.UIThread.RunJobs();
        // Renders so that what the mail view did with the answer is on screen.
        Program.Render();
    }
}

// The file picker of the Open button, answered with the files a user picks.
public static class Picker
{
    /// <summary>
    /// Replaces TopLevel's private storage provider. Every member other than OpenFilePickerAsync
    /// answers null. Each picked file is a fake whose every member answers the path's Uri, so only
    /// members returning a Uri work.
    /// </summary>
    public static void Answer(TopLevel window, params string[] files) =>
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, Fake<IStorageProvider>.Make(m =>
            m.Name == nameof(IStorageProvider.OpenFilePickerAsync) ? Task.FromResult<IReadOnlyList<IStorageFile>>(files.Select(f => Fake<IStorageFile>.Make(_ => new Uri(f))).ToList()) : null));
}

/// <summary>
/// Every call on the proxy goes to one answer, which sees only the method; arguments are ignored.
/// </summary>
public class Fake<T> : DispatchProxy
{
    private Func<MethodInfo, object> _answer;

    public static T Make(Func<MethodInfo, object> answer)
    {
        var fake = Create<T, Fake<T>>();
        ((Fake<T>)(object)fake)._answer = answer;
        return fake;
    }

    protected override object Invoke(MethodInfo method, object[] args) => _answer(method);
}
