/*
 * Drives the calendar tab of the window that Program.Start opens on the sample file through its
 * month, day, week and list modes, reading what a user sees through Texts. It also calls
 * PSTHelper.AdjustOverlappingAppointments directly to check how overlapping appointments share a
 * day's width. Each step changes a control, such as the date, a mode toggle, the search box or a
 * button's command. It then waits for the expected text or model state, or calls Render, before
 * asserting. The expected strings are the sample file's four appointments.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.ViewModels;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;
using static PrineRio.Tests.Migration.Ui;

namespace PrineRio.Tests.Jobs;

// The calendar views on the sample, and overlapping appointments side by side.
public class CalendarTests
{
    /// <summary>
    /// Takes the first Button in the view whose Content is exactly the given string and runs its
    /// command with a null parameter, so no click event is raised; First throws if no such button
    /// exists.
    /// </summary>
    private static void Press(Control view, string content) =>
        view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content).Command.Execute(null);

    [AvaloniaFact]
    public async Task Job12_Calendar_MonthDayWeekAndListViews()
    {
        var window = await Start();
        var view = window.View<CalendarView>();
        var model = window.Model().CalendarView;
        // Tree texts are the file root, the Calendar folder and its item count, 4, which matches
        // the four appointments asserted below.
        Assert.Equal(["sample", "Calendar", "4"], Texts(view.FindControl<TreeView>("CalendarFolderTree")));

        // The small calendar moves the views to the chosen date.
        view.FindControl<Calendar>("calendar").SelectedDate = new DateTime(2024, 3, 12);
        var month = model.MonthView;
        // The lambda gives null until the month header reads "March, 2024", so the texts checked
        // next belong to the chosen month.
        await Until(() => Texts(month).Contains("March, 2024") ? month : null, 10);
        var shown = Texts(month);
        // Timed appointments show as "h:mm AM/PM Subject", while the all-day holiday shows its
        // subject only.
        Assert.Contains("10:00 AM Design review", shown);
        Assert.Contains("10:30 AM Vendor call", shown);
        Assert.Contains("Company holiday", shown);
        Assert.Contains("4:00 PM Dentist", shown);

        // A day's details in the side panel, over the overlay.
        var day12 = month.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is CalendarDay { Date.Day: 12 } d && d.Date.Month == 3);
        // A tap on the day's border opens its details in a Popup and shows the Overlay rectangle;
        // Render lets both appear before the asserts.
        day12.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, null));
        Render();
        Assert.True(view.FindControl<Rectangle>("Overlay").IsVisible);
        // Texts is read from the Popup's Child, the panel's own content, rather than from the
        // month grid.
        var panel = Texts((Control)month.GetVisualDescendants().OfType<Popup>().First().Child);
        Assert.All(["Tuesday, 12 March 2024", "Design review", "Room 1", "Vendor call", "Phone"], t => Assert.Contains(t, panel));

        // Day view: the two overlapping appointments side by side.
        view.FindControl<ToggleButton>("DayViewButton").IsChecked = true;
        var dayModel = (DayViewModel)model.DayView.DataContext;
        // Waiting for both appointments lets the day's data arrive before their layout values are
        // compared.
        await Until(() => dayModel.CalendarDay.Appointments.Count == 2 ? dayModel : null, 10);
        Assert.Contains("Tuesday, 12 March 2024", Texts(model.DayView));
        // The two overlapping appointments split the day column in half: Design review at offset
        // 0, Vendor call at offset 0.5, each 0.5 wide.
        Assert.Equal([("Design review", 0, 0.5), ("Vendor call", 0.5, 0.5)], dayModel.CalendarDay.Appointments.Select(a => (a.Subject, a.XOffset, a.Width)));

        view.FindControl<ToggleButton>("WeekViewButton").IsChecked = true;
        shown = Texts(model.WeekView);
        Assert.Contains("Design review", shown);
        Assert.Contains("Company holiday", shown);
        // The week shown is the one holding 12 March; Dentist is in the month view but on another
        // week, so it is absent here.
        Assert.DoesNotContain("Dentist", shown);

        view.FindControl<ToggleButton>("ListViewButton").IsChecked = true;
        Render();
        var list = model.ListView.GetVisualDescendants().OfType<ListBox>().First();
        // Rows starting with a digit (dates and times) are dropped, leaving the four subjects,
        // here in alphabetical order.
        Assert.Equal(["Company holiday", "Dentist", "Design review", "Vendor call"], Texts(list).Where(t => !char.IsDigit(t[0])));
        // "dent" matches "Dentist" despite the capital D, and does not match "Design review".
        model.ListView.FindControl<TextBox>("SearchBox").Text = "dent";
        Assert.Equal(["Dentist"], Texts(list).Where(t => !char.IsDigit(t[0])));

        view.FindControl<ToggleButton>("MonthViewButton").IsChecked = true;
        // ">" moves the month to April, where Dentist is absent; "<" returns to March, where it
        // shows again.
        Press(month, ">");
        await Until(() => Texts(month).Contains("April, 2024") ? month : null, 10);
        Assert.DoesNotContain("4:00 PM Dentist", Texts(month));
        Press(month, "<");
        await Until(() => Texts(month).Contains("4:00 PM Dentist") ? month : null, 10);
    }

    [AvaloniaFact]
    public async Task OverlappingAppointments_SideBySide()
    {
        // Builds an appointment on 12 March from fractional hours, for example 9.5 gives 9:30.
        AppointmentInfo At(string subject, double from, double to) =>
            new() { Subject = subject, StartDate = new DateTime(2024, 3, 12).AddHours(from), EndDate = new DateTime(2024, 3, 12).AddHours(to) };
        var day = await PSTHelper.AdjustOverlappingAppointments(new ObservableCollection<AppointmentInfo>
        {
            At("call", 11, 11.5), At("workshop", 9, 12), At("standup", 9.5, 10), // the workshop overlaps both, they do not overlap each other
            At("lunch", 13, 14), At("review", 14, 15), // one after the other
        });
        // The result is ordered by start time. Workshop (9 to 12) overlaps standup (9:30 to 10)
        // and call (11 to 11:30), so all three share three columns of 1/3 at offsets 0, 1/3 and
        // 2/3. Lunch (13 to 14) and review (14 to 15) only touch at 14:00, so each keeps full
        // width 1 at offset 0.
        Assert.Equal([("workshop", 0, 1 / 3.0), ("standup", 1 / 3.0, 1 / 3.0), ("call", 2 / 3.0, 1 / 3.0), ("lunch", 0, 1), ("review", 0, 1)],
            day.Select(a => (a.Subject, a.XOffset, a.Width)));
    }
}
