using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using PrineRio.Models;
using PrineRio.Services;
using PrineRio.ViewModels;
using PrineRio.Views;

namespace PrineRio.Tests.Migration;

// What a user does in the migration windows: the program's windows driven through their controls.
internal static class Ui
{
    public static readonly string Pst = Path.Combine(AppContext.BaseDirectory, "Data", "sample.pst");

    // Saved credentials go to a folder of the tests' own, not the user's.
    [ModuleInitializer]
    internal static void IsolateCredentials() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("prinerio-config").FullName);

    // An empty server, an empty migration history (the incremental stores) and a new log folder.
    public static string Fresh()
    {
        ImapServer.Empty();
        // A new data home per test, so one test's history never makes another's run incremental.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("prinerio-data").FullName);
        return Directory.CreateTempSubdirectory("prinerio-logs").FullName;
    }

    // The mail folder tree as the mail view builds it for the opened PSTs (the sample, unless others are given).
    public static async Task<ObservableCollection<TreeNode>> Tree(params string[] files)
    {
        var mail = new MailViewModel(new PSTDataService(), new SettingsService());
        foreach (var file in files.Length > 0 ? files : [Pst])
            await mail.PopulateTree(file);
        return mail.Nodes;
    }

    /// <summary>
    /// Searches depth first and returns the first match in tree order, or null if no node has that
    /// path.
    /// </summary>
    public static TreeNode Node(IEnumerable<TreeNode> nodes, string fullPath) =>
        nodes.Select(n => n.FullPath == fullPath ? n : Node(n.Nodes, fullPath)).FirstOrDefault(n => n != null);

    // Types the test account into a window's email, password, server and port boxes.
    public static void Fill(Window window)
    {
        window.FindControl<TextBox>("textBoxEmail").Text = ImapServer.User;
        window.FindControl<TextBox>("textBoxPassword").Text = ImapServer.Password;
        window.FindControl<TextBox>("imapServer").Text = ImapServer.Host;
        window.FindControl<TextBox>("imapPort").Text = ImapServer.Port;
    }

    // The migration window as the mail view's Migrate button opens it, with the account filled in and a log folder chosen.
    public static ExportWindow Export(ObservableCollection<TreeNode> nodes, string logs)
    {
        // ExportWindowViewModel is internal to the program: made here as MailView.MigrateButton_Click makes it.
        var options = Activator.CreateInstance(typeof(ExportWindow).Assembly.GetType("PrineRio.ViewModels.ExportWindowViewModel"), nodes);
        var window = new ExportWindow { DataContext = options };
        // Message looks for boxes among this window's owned windows.
        window.Show();
        return Ready(window, logs);
    }

    public static T Ready<T>(T window, string logs) where T : Window
    {
        Fill(window);
        // Throws unless there is exactly one read-only text box.
        window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.IsReadOnly).Text = logs; // what the folder picker gives
        return window;
    }

    /// <summary>
    /// Matches text content or a TextBlock inside the button, takes the first match and raises
    /// Click without pointer input.
    /// </summary>
    public static void Click(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task<T> Until<T>(Func<T> found, int seconds = 120) where T : class
    {
        // Polls every 50 ms. A null result means "not yet", and 120 seconds leaves room for a
        // whole migration.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(50))
            if (found() is { } result)
                return result;
        throw new TimeoutException();
    }

    // Waits for the message the window shows, reads it and presses OK.
    public static async Task<string> Message(Window owner)
    {
        var box = await Until(() => owner.OwnedWindows.OfType<MessageBox>().FirstOrDefault());
        var text = box.FindControl<TextBlock>("tbkMessage").Text;
        box.FindControl<Button>("btnOk").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return text;
    }

    // Presses Migrate and returns the message shown at the end.
    public static async Task<string> Migrate(Window window)
    {
        Click(window, "Migrate");
        return await Message(window);
    }

    /// <summary>
    /// Joins every .log file in the NordeLix folder in name order. Throws if that folder was never
    /// made.
    /// </summary>
    public static string Log(string logs) => string.Concat(Directory.GetFiles(Path.Combine(logs, "NordeLix"), "*.log").Order().Select(File.ReadAllText));

    public const string Done = "Your data has been migrated successfully to your preferred account, Please check log file for more details.";
}
