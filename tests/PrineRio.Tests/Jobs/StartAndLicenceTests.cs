/*
 * Launches the program headless and checks what a user meets without a licence: the five main
 * tabs, the online licence offer, demo mode, the refused activations, the features locked in demo
 * and the About window. StartEmpty saves an empty last-opened path so the launch opens no file and
 * shows the licence offer. Press clicks a button found by name and returns the text of the message
 * box that follows. Each activation route is expected to end in the same refusal, after which the
 * main window stays visible and in demo mode.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrineRio.Services;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// Start, licence windows, demo mode, About.
public class StartAndLicenceTests
{
    /// <summary>
    /// The one refusal text expected from every activation route in Job16, whether online, demo,
    /// serial number or offline key.
    /// </summary>
    private const string Refused = "We were unable to activate your license: The licence server refused the activation.";

    private static async Task<MainWindow> StartEmpty()
    {
        // An empty last-opened path means the program starts without a PST.
        await new SettingsService().SaveLastOpenedFilePathAsync("");
        return await Launch();
    }

    private static async Task<string> Press(Window window, string button)
    {
        // The click is raised as a routed event on the named button, and Message then waits for
        // the box that this click shows.
        window.FindControl<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return await Message(window);
    }

    [AvaloniaFact]
    public async Task Job1_Start_FiveViewsAndTheLicenceOffer_ThenDemo()
    {
        var window = await StartEmpty();
        // The main window's content is a TabControl whose tab headers appear in this order.
        Assert.Equal(["Mail", "Calendar", "Contacts", "Tasks", "Notes"], ((TabControl)window.Content).Items.Cast<TabItem>().Select(t => t.Header as string));
        // Single requires exactly one owned licence window at this point.
        var licence = window.OwnedWindows.OfType<OnlineLicenseWindow>().Single();
        Assert.Contains("This software can't run without proper license.", Texts(licence));
        Assert.Contains("Use functionally limited demo version", Texts(licence));
        // Closing the offer without activating leaves the program running in demo mode.
        licence.Close();

        Assert.True(window.IsVisible);
        Assert.True(window.Model().IsDemo);
        Assert.Contains("Open", Texts(window.View<MailView>()));
        Assert.Contains("Day", Texts(window.View<CalendarView>()));
        Assert.Contains("Search a contact...", Texts(window.View<ContactView>()));
        Assert.Contains("Search a task...", Texts(window.View<TaskView>()));
        Assert.Contains("Search a note...", Texts(window.View<NoteView>()));
    }

    [AvaloniaFact]
    public async Task Job16_Licence_EveryActivationIsRefused()
    {
        var window = await StartEmpty();
        var online = window.OwnedWindows.OfType<OnlineLicenseWindow>().Single();
        // Even asking for the demo through btnGetDemo ends in the refusal.
        Assert.Equal(Refused, await Press(online, "btnGetDemo"));
        online.FindControl<TextBox>("tbxSerialNumber").Text = "AAAA-BBBB-CCCC";
        Assert.Equal(Refused, await Press(online, "btnActivate"));
        online.Close();

        // The Activate and Offline Activation buttons of the mail view each open their own owned
        // window, and each one refuses the key it is given.
        var mail = window.View<MailView>();
        Click(mail, "Activate");
        var activate = await Until(() => window.OwnedWindows.OfType<ActivateWindow>().FirstOrDefault());
        activate.FindControl<TextBox>("tbxSerialNumber").Text = "AAAA-BBBB-CCCC";
        Assert.Equal(Refused, await Press(activate, "btnActivate"));
        activate.Close();

        Click(mail, "Offline Activation");
        var offline = await Until(() => window.OwnedWindows.OfType<OfflineLicenseWindow>().FirstOrDefault());
        offline.FindControl<TextBox>("tbxLicenseKey").Text = "LICENCE-KEY";
        Assert.Equal(Refused, await Press(offline, "btnActivate"));
        offline.Close();
        Assert.True(window.Model().IsDemo);
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task LicenceWindows_WithoutAKey_AskForIt()
    {
        var window = await StartEmpty();
        // Both licence windows are built directly with the main window's tlli. Their ShowDialog
        // tasks are not awaited, so the test keeps going while the dialogs stay open.
        var activate = new ActivateWindow(window.tlli);
        _ = activate.ShowDialog(window);
        Assert.Equal("Please enter a valid serial number to activate the license.", await Press(activate, "btnActivate"));
        var offline = new OfflineLicenseWindow(window.tlli);
        _ = offline.ShowDialog(window);
        // The hardware id box is already filled in before any key is entered.
        Assert.NotEmpty(offline.FindControl<TextBox>("tbxHardwareId").Text);
        Assert.Equal("Please enter a valid license key to activate the license.", await Press(offline, "btnActivate"));
    }

    [AvaloniaFact]
    public async Task Job17_DemoMode_LicensedFeaturesSayALicenceIsNeeded()
    {
        // Start opens the sample, so the mail view has a message with the report.txt attachment
        // and a list row with a context menu.
        var window = await Start();
        var mail = window.View<MailView>();
        // The sub-items of the report.txt attachment menu, followed by the context menu of the
        // first list row that has one.
        var attachment = mail.GetVisualDescendants().OfType<MenuItem>().Single(m => m.Header as string == "report.txt").Items.OfType<MenuItem>();
        var message = mail.FindControl<ListBox>("ListView").GetVisualDescendants().OfType<Grid>().First(g => g.ContextMenu != null).ContextMenu.Items.OfType<MenuItem>();
        var features = attachment.Concat(message).ToList();
        // Four features in all: two for the attachment and two for the message.
        Assert.Equal(["Open", "Save", "Save message", "Print"], features.Select(m => m.Header as string));
        foreach (var feature in features)
        {
            feature.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // In demo mode, each of the four shows the same purchase message over the main window.
            Assert.Equal("Please purchase a suitable license to use this feature.", await Message(window));
        }
    }

    [AvaloniaFact]
    public async Task Job18_About_VersionLicenceTypeAndTiles()
    {
        // The licence offer is closed first, so the About window is the only new owned window to
        // wait for.
        var window = await StartEmpty();
        window.OwnedWindows.OfType<OnlineLicenseWindow>().Single().Close();
        Click(window.View<MailView>(), "About");
        var about = await Until(() => window.OwnedWindows.OfType<AboutWindow>().FirstOrDefault());
        var texts = Texts(about);
        // About shows the version string, the licence type for demo mode and the three contact
        // tiles.
        Assert.Contains("1.3.0", texts);
        Assert.Contains("Demo Version", texts);
        Assert.Contains("Visit Website", texts);
        Assert.Contains("Contact Sales", texts);
        Assert.Contains("Contact Support", texts);
        about.Close();
    }
}
