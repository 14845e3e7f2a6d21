/*
 * Holds one appointment for the day view, together with its layout in pixels. YOffset and Height
 * come from the start and end times at HourHeight pixels per hour. Width and XOffset are
 * observable, so a layout pass can change them for overlapping items and the view updates.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PrineRio.Models
{
    public partial class AppointmentInfo : ObservableObject, IComparable<AppointmentInfo>
    {
        public const double HourHeight = 60;

        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        [ObservableProperty]
        private double _width = 1;

        [ObservableProperty]
        private double _xOffset;

        public double YOffset => StartDate.TimeOfDay.TotalHours * HourHeight;
        /// <summary>
        /// An appointment from 9:00 to 9:15 works out to 15 pixels, so it is raised to 20. One that
        /// ends on a later day grows past the day's 24 × 60 = 1440 pixels.
        /// </summary>
        public double Height => Math.Max((EndDate - StartDate).TotalHours * HourHeight, 20);

        public static AppointmentInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new AppointmentInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                Body = calendar.Body,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
            };
        }

        /// <summary>
        /// Orders by start time only; a null argument throws.
        /// </summary>
        public int CompareTo(AppointmentInfo other) => StartDate.CompareTo(other.StartDate);
    }
}
