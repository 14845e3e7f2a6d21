// Stand-in for Aspose.Email's MapiMessage (PST item read through libpff), written for PrineRio.
namespace Aspose.Email.Mapi
{
    public partial class MapiMessage
    {
        public string Subject { get; internal set; }
        public string SenderName { get; internal set; }
        public string SenderEmailAddress { get; internal set; }
        public string DisplayTo { get; internal set; }
        public string DisplayCc { get; internal set; }
        public string DisplayBcc { get; internal set; }
        public string Body { get; internal set; }
        public string BodyHtml { get; internal set; }
        public string MessageClass { get; internal set; }
        public string InternetMessageId { get; internal set; }
        public DateTime DeliveryTime { get; internal set; }
        public MapiMessageFlags Flags { get; internal set; }
        public IList<MapiRecipient> Recipients { get; internal set; } = new List<MapiRecipient>();
        public IList<MapiAttachment> Attachments { get; internal set; } = new List<MapiAttachment>();

        internal IMapiMessageItem Item { get; set; }

        /// <summary>
        /// In this stub the result is only the stored Item, null when none was set; Aspose.Email's
        /// MapiMessage builds the matching typed item from the message.
        /// </summary>
        public IMapiMessageItem ToMapiMessageItem() => Item;
    }

    public interface IMapiMessageItem
    {
    }

    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 0x1,
        MSGFLAG_HASATTACH = 0x10,
    }

    public enum MapiRecipientType
    {
        MAPI_ORIG = 0,
        MAPI_TO = 1,
        MAPI_CC = 2,
        MAPI_BCC = 3,
    }

    public class MapiRecipient
    {
        public string DisplayName { get; internal set; }
        public string EmailAddress { get; internal set; }
        public MapiRecipientType RecipientType { get; internal set; }
    }
}
