/*
 * Builds a seven-day CalendarDay strip for the week containing CurrentDate, and fills each day
 * with items fetched from the folder selected on the parent CalendarViewModel. The navigation
 * commands move CurrentDate by a week, or to now, and then rebuild. Each rebuild splits items into
 * all-day events and timed appointments, rearranges overlapping appointments, derives an overlap
 * count per day and raises TodayButtonClicked.
 */
using System;
using PrineRio.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using PrineRio.Helpers;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrineRio.ViewModels
{
    public class WeekViewModel : CalendarViewBase
    {
        public ObservableCollection<CalendarDay> CalendarDays { get; set; }
        private CalendarViewModel CalendarViewModel { get; }

        public event EventHandler<CustomEventArgs>? TodayButtonClicked;

        public WeekViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            CalendarDays = new ObservableCollection<CalendarDay>();
            PreviousWeekCommand = new RelayCommand(PreviousWeek);
            NextWeekCommand = new RelayCommand(NextWeek);
            TodayCommand = new RelayCommand(GoToToday);

            // UpdateView is async void, so the constructor returns without waiting for the first
            // rebuild to finish.
            UpdateView();  // Initial call to update the view
        }

        public RelayCommand PreviousWeekCommand { get; }
        public RelayCommand NextWeekCommand { get; }
        public RelayCommand TodayCommand { get; }

        public override DateTime Previous() => CurrentDate.AddDays(-7);
        public override DateTime Next() => CurrentDate.AddDays(7);

        public async void PreviousWeek()
        {
            // The commands step from the result of StartOfWeek, while Previous and Next shift
            // CurrentDate as it is.
            CurrentDate = CurrentDate.StartOfWeek(DayOfWeek.Sunday).AddDays(-7);
            await UpdateCalendar();
        }

        public async void NextWeek()
        {
            CurrentDate = CurrentDate.StartOfWeek(DayOfWeek.Sunday).AddDays(7);
            await UpdateCalendar();
        }

        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;
            await UpdateCalendar();
        }

        public async void UpdateView()
        {
            await UpdateCalendar();
        }

        public override async Task UpdateCalendar()
        {
            var selectedNode = CalendarViewModel.SelectedNode;
            Dictionary<string, List<MapiCalendar>> calendarDictionary = new Dictionary<string, List<MapiCalendar>>();

            if (selectedNode != null && selectedNode.EntryIdString != null)
            {
                calendarDictionary = await PSTHelper.FetchCalendarItemsForDateAsync(selectedNode.File, selectedNode.EntryIdString);
            }

            CalendarDays.Clear();
            DateTime startOfWeek = CurrentDate.StartOfWeek(DayOfWeek.Sunday);

            for (int i = 0; i < 7; i++)
            {
                var day = new CalendarDay
                {
                    Date = startOfWeek.AddDays(i),
                };

                // The lookup only finds items stored under this exact day, month and year key
                // format.
                string dateKey = day.Date.ToString("d-MM-yy");
                if (calendarDictionary.ContainsKey(dateKey))
                {
                    foreach (var item in calendarDictionary[dateKey])
                    {
                        if (item.IsAllDay)
                        {
                            day.Events.Add(EventInfo.FromMapiCalendar(item));
                        }
                        else
                        {
                            day.Appointments.Add(AppointmentInfo.FromMapiCalendar(item));
                        }
                    }

                    if (day.Appointments.Count > 0)
                    {
                        // The adjusted list replaces the day's collection, and only days with at
                        // least one appointment go through this step.
                        day.Appointments = await PSTHelper.AdjustOverlappingAppointments(day.Appointments);
                    }
                }

                // Derives the column count implied by the narrowest appointment: a minimum Width
                // of 0.25 gives 4, 0.3 gives 3.33 truncated to 3, and a day without appointments
                // gets 1.
                day.OverlapCount = day.Appointments.Count == 0 ? 1 : (int)(1.0 / day.Appointments.Select(x => x.Width).Min());
                CalendarDays.Add(day);
            }
            // Raised once per rebuild, after all seven days are added.
            TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Week View." });
        }
    }
}
