/*
 * Shows one day of items from the PST folder selected in the parent CalendarViewModel. The
 * previous, next and today commands move CurrentDate by a day or to now and then call
 * UpdateCalendar, which reads every message in the selected folder and sorts those touching the
 * day into all-day events and timed appointments. Timed appointments then pass through
 * PSTHelper.AdjustOverlappingAppointments, and TodayButtonClicked is raised at the end of each
 * update so the parent can sync its date and scroll position.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PrineRio.Helpers;
using PrineRio.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PrineRio.ViewModels
{

    public partial class DayViewModel : CalendarViewBase
    {
        public event EventHandler<CustomEventArgs> TodayButtonClicked;
        [ObservableProperty]
        public CalendarDay _calendarDay;
        CalendarViewModel CalendarViewModel { get; }

        public DayViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            CalendarDay = new() { Date = CurrentDate };
            PreviousDayCommand = new RelayCommand(PreviousDay);
            NextDayCommand = new RelayCommand(NextDay);
            TodayCommand = new RelayCommand(GoToToday);
            // Not awaited; at this point the parent has no selected node, so this only stamps the
            // date on an empty day and raises the event before anyone subscribes.
            UpdateCalendar();
        }

        public RelayCommand PreviousDayCommand { get; }
        public RelayCommand NextDayCommand { get; }
        public RelayCommand TodayCommand { get; }

        private async void PreviousDay()
        {
            CurrentDate = Previous();
            await UpdateCalendar();
        }

        private async void NextDay()
        {
            CurrentDate = Next();
            await UpdateCalendar();
        }

        // Method that handles the "Today" button click
        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;
            await UpdateCalendar();
        }

        /// <summary>
        /// Previous and Next only compute the neighbouring date; the commands assign it to
        /// CurrentDate.
        /// </summary>
        public override DateTime Previous()
        {
            return CurrentDate.AddDays(-1);
        }

        public override DateTime Next()
        {
            return CurrentDate.AddDays(1);
        }

        public override async Task UpdateCalendar()
        {
            // Clearing first matters when no folder is selected: the view then shows an empty day
            // for the new date.
            CalendarDay.Date = CurrentDate;
            CalendarDay.Appointments.Clear();
            CalendarDay.Events.Clear();
            TreeNode? selectedNode = CalendarViewModel.SelectedNode;
            // A node without EntryIdString is handled the same as no selection.
            if (selectedNode != null && selectedNode.EntryIdString != null)
            {
                using FileStream stream = new(selectedNode.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                using PersonalStorage PST = PersonalStorage.FromStream(stream);
                FolderInfo folder = PST.GetFolderById(selectedNode.EntryIdString);

                // A new CalendarDay object goes through the generated property, which raises a
                // change notification so bound views pick it up.
                CalendarDay = new() { Date = CurrentDate };

                foreach (MapiMessage mapiMessage in folder.EnumerateMapiMessages())
                {
                    MapiCalendar calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();
                    // An item matches if it starts on the day, ends on the day after midnight, or
                    // spans the whole day. Example: an item from 22:00 the day before to 00:00 on
                    // the day does not match, because its end time of day is zero; one ending at
                    // 01:00 does.
                    if ((calendar.StartDate.Date == CurrentDate.Date) || (calendar.EndDate.Date == CurrentDate.Date && calendar.EndDate.TimeOfDay > TimeSpan.Zero) || (calendar.StartDate.Date < CurrentDate.Date && calendar.EndDate.Date > CurrentDate.Date))
                    {
                        if (calendar.IsAllDay)
                        {
                            CalendarDay.Events.Add(EventInfo.FromMapiCalendar(calendar));
                        }
                        else
                        {
                            CalendarDay.Appointments.Add(AppointmentInfo.FromMapiCalendar(calendar));
                        }
                    }
                }
                // The adjusted list replaces the original and is computed only when there is at
                // least one timed appointment.
                if (CalendarDay.Appointments.Count > 0)
                    CalendarDay.Appointments = await PSTHelper.AdjustOverlappingAppointments(CalendarDay.Appointments);
            }
            // Notify listeners that the day has been updated
            TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Day View." });
        }
    }
}
