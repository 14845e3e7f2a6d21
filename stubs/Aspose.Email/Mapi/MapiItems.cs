// Stand-in for Aspose.Email's MAPI item views (calendar, contact, task, note) of PST items read through libpff,
// written for PrineRio.
namespace Aspose.Email.Mapi
{
    /// <summary>
    /// Setters are internal, so code outside this assembly cannot set these values, whereas
    /// Aspose.Email's MapiCalendar has public setters.
    /// </summary>
    public class MapiCalendar : IMapiMessageItem
    {
        public string Subject { get; internal set; }
        public string Location { get; internal set; }
        public string Body { get; internal set; }
        public DateTime StartDate { get; internal set; }
        public DateTime EndDate { get; internal set; }
        public bool IsAllDay { get; internal set; }
        public MapiCalendarEventRecurrence Recurrence { get; internal set; }
    }

    public class MapiCalendarEventRecurrence
    {
        public MapiCalendarRecurrencePattern RecurrencePattern { get; internal set; }
        public bool IsException { get; internal set; }
    }

    public class MapiCalendarRecurrencePattern
    {
        public DateTime StartDate { get; internal set; }
        public DateTime EndDate { get; internal set; }
        public IList<MapiCalendarExceptionInfo> Exceptions { get; internal set; } = new List<MapiCalendarExceptionInfo>();
    }

    public class MapiCalendarExceptionInfo
    {
        public DateTime OriginalStartDate { get; internal set; }
    }

    public class MapiContact : IMapiMessageItem
    {
        public string DisplayName { get; internal set; }
        public string CompanyName { get; internal set; }
        public string JobTitle { get; internal set; }
        public string HomePhone { get; internal set; }
        public string BusinessPhone { get; internal set; }
        public string MobilePhone { get; internal set; }
        public string EmailAddress { get; internal set; }
        public string PersonalHomePage { get; internal set; }
        public string BusinessHomePage { get; internal set; }
    }

    public class MapiTask : IMapiMessageItem
    {
        public string Subject { get; internal set; }
        public DateTime StartDate { get; internal set; }
        public DateTime DueDate { get; internal set; }
        public MapiTaskState State { get; internal set; }
        public MapiTaskStatus Status { get; internal set; }
    }

    // PidLidTaskState values ([MS-OXOTASK] 2.2.2.2.13).
    public enum MapiTaskState
    {
        NotAssigned = 1,
        AssigneesCopy = 2,
        AssignersCopy = 3,
        Accepted = 4,
        Declined = 5,
    }

    // PidLidTaskStatus values ([MS-OXOTASK] 2.2.2.2.2).
    public enum MapiTaskStatus
    {
        NotStarted = 0,
        InProgress = 1,
        Complete = 2,
        Waiting = 3,
        Deferred = 4,
    }

    public class MapiNote : IMapiMessageItem
    {
        public string Subject { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public string Body { get; internal set; }
        public string BodyHtml { get; internal set; }
    }
}
