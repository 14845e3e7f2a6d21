/*
 * Builds a month grid of CalendarDay items for CurrentDate, and fills the in-month days with items
 * read from the folder selected on the parent CalendarViewModel. The navigation commands move
 * CurrentDate and then rebuild the grid through UpdateCalendar. Each rebuild fetches items, clears
 * CalendarDays, pads the month out to whole Sunday-to-Saturday weeks and raises
 * TodayButtonClicked. Changes to IsOffcanvasOpen are picked up on the object's own PropertyChanged
 * and turned into opened or closed events.
 */
using System;
using PrineRio.Models;
using System.Collections.ObjectModel;
using Aspose.Email.Mapi;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using System.Threading.Tasks;
using PrineRio.Helpers;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;


namespace PrineRio.ViewModels
{
    public partial class MonthViewModel : CalendarViewBase
    {
        public ObservableCollection<CalendarDay> CalendarDays { get; set; }

        [ObservableProperty]
        public bool _isOffcanvasOpen;

        [ObservableProperty]
        public CalendarDay _selectedDay;

        [ObservableProperty]
        private bool _isMaximized;

        [ObservableProperty]
        public string _currentMonthYear;
        private CalendarViewModel CalendarViewModel { get; }
        public event EventHandler<CustomEventArgs>? TodayButtonClicked;
        public event EventHandler<CustomEventArgs>? OffcanvasOpened;
        public event EventHandler<CustomEventArgs>? OffcanvasClosed;


        public MonthViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            CurrentMonthYear = _currentDate.ToString("MMMM, yyyy");
            SelectedDay = new CalendarDay();
            CalendarDays = new ObservableCollection<CalendarDay>();
            PreviousMonthCommand = new RelayCommand(PreviousMonth);
            NextMonthCommand = new RelayCommand(NextMonth);
            TodayCommand = new RelayCommand(GoToToday);

            // Listening to its own notifications is what turns IsOffcanvasOpen changes into
            // OffcanvasOpened or OffcanvasClosed.
            this.PropertyChanged += OnPropertyChanged;

            IsMaximized = false;
            UpdateCalendar();
        }

        public RelayCommand PreviousMonthCommand { get; }
        public RelayCommand NextMonthCommand { get; }
        public RelayCommand TodayCommand { get; }

        /// <summary>
        /// These step a full month from CurrentDate as it is, unlike the commands below, which
        /// first move to the first day of the month.
        /// </summary>
        public override DateTime Previous() => CurrentDate.AddMonths(-1);
        public override DateTime Next() => CurrentDate.AddMonths(1);

        private async void PreviousMonth()
        {
            // Going through day 1 lands CurrentDate on the first of the target month, so a date
            // late in a month is never clamped onto a shorter month's last day.
            CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, 1).AddMonths(-1);
            await UpdateCalendar();
        }

        private async void NextMonth()
        {
            CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, 1).AddMonths(1);
            await UpdateCalendar();
        }

        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;
            await UpdateCalendar();
        }

        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Check if the changed property is IsOffcanvasOpen
            if (e.PropertyName == nameof(IsOffcanvasOpen))
            {

                // Raise events based on the value of IsOffcanvasOpen
                if (IsOffcanvasOpen)
                {
                    // Only the opened event sets IsOpened; the closed event leaves it at its
                    // default.
                    OffcanvasOpened?.Invoke(this, new CustomEventArgs { Message = "Offcanvas opened in Month View.", IsOpened = true });
                }
                else
                {
                    OffcanvasClosed?.Invoke(this, new CustomEventArgs { Message = "Offcanvas closed in Month View." });
                }

                Console.WriteLine($"IsOffcanvasOpen changed to: {IsOffcanvasOpen}");
            }
        }


        public override async Task UpdateCalendar()
        {
            var selectedNode = CalendarViewModel.SelectedNode;
            Dictionary<string, List<MapiCalendar>> calendarDictionary = new Dictionary<string, List<MapiCalendar>>();
            // With no selected folder or no entry id the dictionary stays empty, and the grid is
            // still built, just without items.
            if (selectedNode != null && selectedNode.EntryIdString != null)
            {
                calendarDictionary = await PSTHelper.FetchCalendarItemsForDateAsync(selectedNode.File, selectedNode.EntryIdString);
            }
            CalendarDays.Clear();
            CurrentMonthYear = CurrentDate.ToString("MMMM, yyyy");
            var firstDayOfMonth = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);

            // Add days from previous month
            for (var date = firstDayOfMonth.AddDays(-(int)firstDayOfMonth.DayOfWeek); date < firstDayOfMonth; date = date.AddDays(1))
            {
                CalendarDays.Add(new CalendarDay { Date = date });
            }
            // Add days for the current month
            for (var date = firstDayOfMonth; date <= lastDayOfMonth; date = date.AddDays(1))
            {
                var day = new CalendarDay { Date = date };
                // The lookup only finds items stored under this exact key format: day without a
                // leading zero, two-digit month, two-digit year.
                string dateKey = date.ToString("d-MM-yy");
                if (calendarDictionary.ContainsKey(dateKey))
                {
                    foreach (var item in calendarDictionary[dateKey])
                    {
                        // All-day items go to Events and timed items to Appointments; padding days
                        // from the neighbouring months receive neither.
                        if (item.IsAllDay)
                        {
                            day.Events.Add(EventInfo.FromMapiCalendar(item));
                        }
                        else
                        {
                            day.Appointments.Add(AppointmentInfo.FromMapiCalendar(item));
                        }
                    }
                }
                CalendarDays.Add(day);
            }

            // Add days from the next month to fill the calendar
            var lastDayNextMonth = lastDayOfMonth.AddDays(6 - (int)lastDayOfMonth.DayOfWeek);
            for (var date = lastDayOfMonth.AddDays(1); date <= lastDayNextMonth; date = date.AddDays(1))
            {
                CalendarDays.Add(new CalendarDay { Date = date });
            }
            // Raised after every rebuild, whichever command or caller started it.
            TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Day View." });
        }

        public bool DateOccursInRecurrencePattern(MapiCalendar calendarItem, DateTime date)
        {
            // Handle non-recurring items
            if (calendarItem.Recurrence == null)
            {
                // A single item counts only on its start day, compared without the time of day.
                return calendarItem.StartDate.Date == date.Date;
            }

            var recurrence = calendarItem.Recurrence;
            if (recurrence == null)
            {
                return false;
            }

            // Check if date is outside the recurrence range
            if (recurrence.RecurrencePattern == null || date < recurrence.RecurrencePattern.StartDate || date > recurrence.RecurrencePattern.EndDate)
            {
                return false;
            }

            // Calculate occurrence based on recurrence type
            var isOccurrence = DoesDateOccurOnRecurrence(recurrence.RecurrencePattern, recurrence.RecurrencePattern.StartDate, date);

            // Handle exceptions
            if (isOccurrence)
            {
                if (calendarItem.Recurrence.IsException)
                {
                    // Exceptions are scanned only when the recurrence itself is marked as an
                    // exception, and a match on the original start day overrides the range result.
                    foreach (MapiCalendarExceptionInfo exception in calendarItem.Recurrence.RecurrencePattern.Exceptions)
                    {
                        if (exception.OriginalStartDate.Date == date.Date)
                        {
                            return false; // the occurrence of that date was cancelled or moved
                        }
                    }
                }
            }

            return isOccurrence;
        }

        private static bool DoesDateOccurOnRecurrence(MapiCalendarRecurrencePattern pattern, DateTime start, DateTime date)
        {
            // Tests only that the date falls between start and end by calendar day, so every day
            // in that span counts, whatever the pattern's frequency.
            return date.Date >= start.Date && date.Date <= pattern.EndDate.Date;
        }

        private void AddRandomEvents(CalendarDay day)
        {
            var random = new Random();

            // Random events
            int eventCount = random.Next(0, 4);
            for (int i = 0; i < eventCount; i++)
            {
                day.Events.Add(new EventInfo { Subject = $"Event {i + 1}" });
            }

            // Random appointments
            int appointmentCount = random.Next(0, 3);
            for (int i = 0; i < appointmentCount; i++)
            {
                day.Appointments.Add(new AppointmentInfo { Subject = $"Appointment {i + 1}" });
            }
        }
    }
}
