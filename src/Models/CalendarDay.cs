/*
 * One cell of a calendar grid. It holds its date, its timed appointments and its events, and Hours
 * gives the 24 hour labels that all days share.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PrineRio.Models
{
    public partial class CalendarDay : ObservableObject
    {
        /// <summary>
        /// Formats midnight plus h hours, which gives "12 AM", "1 AM" up to "11 PM" using the
        /// current culture's AM/PM designators.
        /// </summary>
        public static string[] Hours { get; } = Enumerable.Range(0, 24).Select(h => DateTime.MinValue.AddHours(h).ToString("h tt")).ToArray();

        [ObservableProperty]
        private DateTime _date;

        [ObservableProperty]
        private ObservableCollection<AppointmentInfo> _appointments = new();

        public ObservableCollection<EventInfo> Events { get; set; } = new();

        public int OverlapCount { get; set; } = 1;
    }
}
