/*
 * Code-behind for a calendar screen that turns toolbar, tree and date-picker events into updates
 * on the CalendarViewModel and its day, week, month and list child views. Picking a folder in the
 * tree reads its items from a PST file into the list view model. The view toggle buttons act as
 * one exclusive group that sets which child view is current. A semi-transparent overlay rectangle
 * is shown or hidden as the month view's side panel opens and closes, and tapping the overlay
 * closes that panel.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.ViewModels;
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PrineRio.Views;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// Last date handled by Calendar_SelectedDatesChanged, so a repeat of the same date skips the
    /// refresh; it starts at default(DateTime), so the first real selection always goes through.
    /// </summary>
    DateTime _lastSelectedDate;
    public CalendarView()
    {
        InitializeComponent();
        // The month view model is reached through the new DataContext, so events are hooked here
        // rather than in the constructor; open and close share one handler, which reads
        // e.IsOpened.
        DataContextChanged += (_, __) =>
        {
            var vm = DataContext as CalendarViewModel;
            if (vm?.MonthView.DataContext is MonthViewModel monthViewModel)
            {
                monthViewModel.OffcanvasOpened += OnOffcanvasViewStateChanged;
                monthViewModel.OffcanvasClosed += OnOffcanvasViewStateChanged;
            }
        };
    }

    private async void OnOffcanvasViewStateChanged(object? sender, CustomEventArgs e)
    {
        if (e.IsOpened)
        {
            await ShowOverlay();
        }
        else
        {
            await HideOverlay();
        }
    }

    public async Task ShowOverlay()
    {
        var overlay = this.FindControl<Rectangle>("Overlay");
        overlay!.IsVisible = true;
        overlay!.Opacity = 0.8;
        // Callers that await this resume only after 300 ms.
        await Task.Delay(300);
    }

    public async Task HideOverlay()
    {
        var overlay = this.FindControl<Rectangle>("Overlay");
        // Opacity drops first and IsVisible is cleared only after the delay, so the rectangle
        // stays in the tree while it goes transparent; hiding it first would remove it at once.
        overlay!.Opacity = 0;
        await Task.Delay(300);
        overlay!.IsVisible = false;
    }
    // Event handlers
    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog needs an owner window; if the control is not hosted in a Window, nothing
        // opens.
        var parentWindow = this.VisualRoot as Window;
        if (parentWindow is not null)
        {
            AboutWindow aboutWindow = new AboutWindow();
            await aboutWindow.ShowDialog(parentWindow);
        }
    }

    private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
    {
        var parentWindow = this.VisualRoot as Window;
        if (parentWindow is not null)
        {
            OfflineLicenseWindow offlineActivationWindow = new OfflineLicenseWindow();
            await offlineActivationWindow.ShowDialog(parentWindow);
        }
    }

    private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; any failure to
            // launch is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.nordelix.com/pst-password-remover/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    private void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this.DataContext is CalendarViewModel viewModel)
        {
            var calendar = viewModel.ListView!.DataContext as ListViewModel;
            // The list is cleared before the new selection is checked, so a node with no entry id,
            // or no selected node, leaves the list empty.
            calendar?.Calendars.Clear();
            if(CalendarFolderTree.SelectedItem is TreeNode treeNode)
            {
                if(!string.IsNullOrEmpty(treeNode.EntryIdString))
                {
                    // The PST file is opened read-only and shared for reading, and both stream and
                    // storage are disposed after the folder is read.
                    using (FileStream fileStream = new FileStream(treeNode.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream)){

                            var mapiMessages = personalStorage.GetFolderById(treeNode.EntryIdString).EnumerateMapiMessages();
                            foreach (var message in mapiMessages)
                            {
                                calendar!.Calendars.Add(CalendarInfo.FromMapiMessage(message));
                            }
                            // The loaded items are replaced by a new collection sorted by Subject;
                            // for example "Budget", "Audit" becomes "Audit", "Budget".
                            calendar!.Calendars = new ObservableCollection<CalendarInfo>(calendar.Calendars.OrderBy(c => c.Subject));
                        }
                    }
                }
            }
            calendar!.UpdateCalendar();
            // The returned Task is discarded, so this refresh runs without this handler waiting
            // for it.
            _ = viewModel.UpdateCalendar();
        }
    }

    private void ToggleButtonDay_Checked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is CalendarViewModel viewModel)
        {
            var calendar = viewModel.DayView!.DataContext as DayViewModel;
            calendar!.UpdateCalendar();
            viewModel.CurrentView = viewModel.DayView!;
            // Unchecking the other three buttons makes the four view toggles behave as one
            // exclusive group.
            WeekViewButton.IsChecked = false;
            MonthViewButton.IsChecked = false;
            ListViewButton.IsChecked = false;
        }
    }

    private void ToggleButtonWeek_Checked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is CalendarViewModel viewModel)
        {
            var calendar = viewModel.WeekView!.DataContext as WeekViewModel;
            calendar!.UpdateCalendar();
            viewModel.CurrentView = viewModel.WeekView!;
            DayViewButton.IsChecked = false;
            MonthViewButton.IsChecked = false;
            ListViewButton.IsChecked = false;
        }
    }

    private void ToggleButtonMonth_Checked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is CalendarViewModel viewModel)
        {
            viewModel.CurrentView = viewModel.MonthView!;
            var calendar = viewModel.MonthView!.DataContext as MonthViewModel;
            calendar!.UpdateCalendar();
            DayViewButton.IsChecked = false;
            WeekViewButton.IsChecked = false;
            ListViewButton.IsChecked = false;
        }
    }

    private void ToggleButtonList_Checked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is CalendarViewModel viewModel)
        {
            viewModel.CurrentView = viewModel.ListView!;
            var calendar = viewModel.ListView!.DataContext as ListViewModel;
            calendar!.UpdateCalendar();
            // The selection is reset and then set to the first filtered item, so each switch to
            // the list view starts on the top entry when any items exist.
            calendar!.SelectedCalendar = null;
            if (calendar.Calendars.Count > 0 && calendar!.SelectedCalendar == null)
            {
                calendar!.SelectedCalendar = calendar.FilteredCalendars[0];
            }

            DayViewButton.IsChecked = false;
            WeekViewButton.IsChecked = false;
            MonthViewButton.IsChecked = false;
        }
    }

    private async void Calendar_SelectedDatesChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
        {
            // Only the first added date is used; a selection change that only removes dates does
            // nothing.
            var selectedDate = (DateTime)e.AddedItems[0]!;
            if (DataContext is CalendarViewModel viewModel)
            {
                if (_lastSelectedDate != selectedDate)
                {
                    _lastSelectedDate = selectedDate;
                    viewModel.CalendarDate = selectedDate;
                    // The date goes to day, week and month in turn, each refresh awaited before
                    // the next, so the three views show the same date; a child whose DataContext
                    // is not a CalendarViewBase is skipped.
                    var dayView = viewModel.DayView!.DataContext as CalendarViewBase;
                    if (dayView is not null)
                    {
                        dayView.CurrentDate = viewModel.CalendarDate;
                        await dayView.UpdateCalendar();
                    }

                    var weekView = viewModel.WeekView!.DataContext as CalendarViewBase;
                    if (weekView is not null)
                    {
                        weekView.CurrentDate = viewModel.CalendarDate;
                        await weekView.UpdateCalendar();
                    }

                    var monthView = viewModel.MonthView!.DataContext as CalendarViewBase;
                    if (monthView is not null)
                    {
                        monthView.CurrentDate = viewModel.CalendarDate;
                        await monthView.UpdateCalendar();
                    }
                }
            }
        }
    }

    private async void Overlay_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is CalendarViewModel viewModel)
        {
            if (viewModel is not null)
            {
                ((MonthViewModel)viewModel.MonthView!.DataContext!).IsOffcanvasOpen = false;
                await HideOverlay();
            }
        }
    }
}
