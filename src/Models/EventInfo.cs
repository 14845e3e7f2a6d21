/*
 * Keeps only the subject, location and body of a calendar item, without its times, unlike
 * AppointmentInfo, which also carries a position.
 */
using Aspose.Email.Mapi;

namespace PrineRio.Models
{
    public class EventInfo
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }

        public static EventInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new EventInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                Body = calendar.Body,
            };
        }
    }
}
