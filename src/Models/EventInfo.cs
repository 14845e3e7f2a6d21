using Aspose.Email.Mapi;
using System;

namespace PrineRio.Models
{
    public class EventInfo
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public static EventInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new EventInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                Body = calendar.Body,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
            };
        }
    }
}
