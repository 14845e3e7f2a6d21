/*
 * Hosts the calendar section: it builds day, week, month and list views, each with its own view
 * model, and shows one at a time through CurrentView, starting with the month view. The day view
 * model reads SelectedNode from this object to decide which PST folder to load, and raises
 * TodayButtonClicked when it finishes an update; the handlers here respond by scrolling the
 * schedule to an appointment and copying the child's date into CalendarDate. PopulateTree adds a
 * PST file's calendar folders to Nodes, and UpdateCalendar refreshes all four views.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using PrineRio.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace PrineRio.ViewModels
{
    public partial class CalendarViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the calendar folder list for a given PST file path.
        /// </summary>
        private readonly IPSTDataService _pstDataService;

        public ObservableCollection<TreeNode> Nodes { get; set; } = [];

        [ObservableProperty]
        private TreeNode? _selectedNode;
        [ObservableProperty]
        private UserControl? _currentView;
        [ObservableProperty]
        private DateTime _calendarDate;

        public CalendarViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;

            // Each child gets this instance so it can read SelectedNode. The day view model runs
            // its first update inside its own constructor, before the handlers below are attached,
            // so that first notification reaches no handler.
            var dayViewModel = new DayViewModel(this);
            var weekViewModel = new WeekViewModel(this);
            var monthViewModel = new MonthViewModel(this);

            // Subscribe to the TodayButtonClicked event
            dayViewModel.TodayButtonClicked += OnDayViewTodayButtonClick;
            weekViewModel.TodayButtonClicked += OnWeekViewTodayButtonClick;
            monthViewModel.TodayButtonClicked += OnMonthViewTodayButtonClick;

            DayView = new CalendarDayView { DataContext = dayViewModel };
            WeekView = new CalendarWeekView { DataContext = weekViewModel };
            MonthView = new CalendarMonthView { DataContext = monthViewModel };
            // The list view model gets no reference to this object and no handler is attached to
            // it.
            ListView = new CalendarListView { DataContext = new ListViewModel() };
            CalendarDate = DateTime.Now;
            CurrentView = MonthView;
        }

        public Avalonia.Controls.UserControl DayView { get; }

        public Avalonia.Controls.UserControl WeekView { get; }

        public CalendarMonthView MonthView { get; }

        public Avalonia.Controls.UserControl ListView { get; }

        /// <summary>
        /// A null or empty path is ignored. Each call appends another root node, so folders from
        /// earlier files remain in the tree.
        /// </summary>
        public async Task PopulateTree(string pstFilePath)
        {
            if (!string.IsNullOrEmpty(pstFilePath))
            {
                var calendarFolders = await _pstDataService.GetCalendarFoldersAsync(pstFilePath);
                var treeNode = await PSTHelper.PopulateTreeAsync(pstFilePath, calendarFolders);
                Nodes.Add(treeNode);
                // Selection is cleared and the list view emptied before the new file's first
                // folder is selected; if the file has no calendar folders, nothing remains
                // selected.
                SelectedNode = null;
                if (ListView.DataContext is ListViewModel vm)
                {
                    vm.Calendars.Clear();
                    vm.UpdateCalendar();
                }
                if (treeNode.Nodes.Count > 0)
                {
                    SelectedNode = treeNode.Nodes.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// The day, week and month updates are awaited one after another in that order; the list
        /// view's update is called without awaiting.
        /// </summary>
        public async Task UpdateCalendar()
        {
            DayViewModel? dayViewModel = (DayViewModel?)DayView.DataContext;
            WeekViewModel? weekViewModel = (WeekViewModel?)WeekView.DataContext;
            MonthViewModel? monthViewModel = (MonthViewModel?)MonthView.DataContext;
            ListViewModel? listViewModel = (ListViewModel?)ListView.DataContext;
            await dayViewModel?.UpdateCalendar();
            await weekViewModel?.UpdateCalendar();
            await monthViewModel?.UpdateCalendar();
            listViewModel?.UpdateCalendar();
        }

        // Event handler implementation
        private async void OnDayViewTodayButtonClick(object sender, Helpers.CustomEventArgs e)
        {
            // Check if DayView is not null
            if (DayView != null)
            {
                // Safely cast the DataContext to DayViewModel
                DayViewModel dayViewModel = (DayViewModel)DayView.DataContext;

                // Ensure DayScheduleScroller is not null using FindControl
                ScrollViewer? dayScheduleScroller = DayView.FindControl<ScrollViewer>("DayScheduleScroller");

                // Scrolls so the first entry in the day's appointment list is in view; with no
                // appointments the scroll position is left unchanged.
                if (dayScheduleScroller != null && dayViewModel.CalendarDay.Appointments.Count > 0)
                {
                    // Ensure the first appointment is correctly associated with its binding context
                    dayScheduleScroller.Offset = new Vector(0, dayViewModel.CalendarDay.Appointments[0].YOffset);
                }

                // Keeps the shared CalendarDate in step with the day view's date.
                CalendarDate = dayViewModel.CurrentDate;
            }
        }


        private async void OnWeekViewTodayButtonClick(object sender, Helpers.CustomEventArgs e)
        {
            if (WeekView != null)
            {
                // Safely cast the DataContext to WeekViewModel
                WeekViewModel? weekViewModel = (WeekViewModel?)WeekView.DataContext;

                // Find the required control within WeekView
                ScrollViewer? weekScheduleScroller = WeekView.FindControl<ScrollViewer>("WeekScheduleScroller");
                if (weekScheduleScroller != null && weekViewModel.CalendarDays.Count > 0)
                {
                    // Takes the smallest YOffset among each day's first appointment. Example: days
                    // whose first appointments sit at 300 and 120, plus a day with none (counted
                    // as double.MaxValue), give 120; if no day has appointments the minimum is
                    // double.MaxValue and the offset becomes 0.
                    weekScheduleScroller.Offset = new Vector(0, weekViewModel.CalendarDays.Min(day => day.Appointments.Count > 0 ? day.Appointments[0].YOffset : double.MaxValue) == double.MaxValue ? 0 : weekViewModel.CalendarDays.Min(day => day.Appointments.Count > 0 ? day.Appointments[0].YOffset : double.MaxValue));
                }

                CalendarDate = weekViewModel.CurrentDate;
            }
        }

        /// <summary>
        /// The month view has no scroller to adjust, so only the date is copied.
        /// </summary>
        private async void OnMonthViewTodayButtonClick(object sender, Helpers.CustomEventArgs e)
        {
            if (MonthView != null)
            {
                // Safely cast the DataContext to MonthViewModel
                MonthViewModel monthViewModel = (MonthViewModel)MonthView.DataContext;

                CalendarDate = monthViewModel.CurrentDate;
            }
        }
    }
}
