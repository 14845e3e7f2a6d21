/*
 * Turns a calendar item from a PST message into display text. Date gives the start day, and Time
 * gives either "All day" or a start-to-end range.
 */
using Aspose.Email.Mapi;
using System;

namespace PrineRio.Models
{
    public class CalendarInfo
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsAllDay { get; set; }

        public string Date => StartDate.ToString("d MMM yyyy");
        /// <summary>
        /// For 14:05 to 15:30 this gives "2:05 PM - 3:30 PM". The end's date is not shown, even
        /// when it falls on another day.
        /// </summary>
        public string Time => IsAllDay ? "All day" : $"{StartDate:h:mm tt} - {EndDate:h:mm tt}";

        public static CalendarInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The cast throws if the message does not convert to a calendar item.
            var calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();
            return new CalendarInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                Body = calendar.Body,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
                IsAllDay = calendar.IsAllDay,
            };
        }
    }
}
