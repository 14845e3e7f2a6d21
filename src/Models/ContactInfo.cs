/*
 * Turns a PST contact into display fields. A random avatar colour is picked when the object is
 * built, and the initials are worked out from FullName each time they are read.
 */
using Aspose.Email.Mapi;
using Avalonia.Media;
using PrineRio.Helpers;

namespace PrineRio.Models
{
    public class ContactInfo
    {
        /// <summary>
        /// Required, so every object initializer must set it. FromMapiMessage turns a missing
        /// display name into an empty string, so GetInitials receives "" rather than null.
        /// </summary>
        public required string FullName { get; set; }
        public string HomePhone { get; set; }
        public string BusinessPhone { get; set; }
        public string MobilePhone { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string Title { get; set; }
        public string PersonalHomePage { get; set; }
        public string BusinessHomePage { get; set; }
        public SolidColorBrush AvatarBrush { get; set; }

        public string Initial => MessageInfo.GetInitials(FullName);

        public static ContactInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The cast throws if the message does not convert to a contact.
            var mapiContact = (MapiContact)mapiMessage.ToMapiMessageItem();
            // Each call picks a new random brush, so converting the same message twice can give
            // two different avatar colours.
            return new ContactInfo
            {
                FullName = mapiContact.DisplayName ?? "",
                HomePhone = mapiContact.HomePhone,
                BusinessPhone = mapiContact.BusinessPhone,
                MobilePhone = mapiContact.MobilePhone,
                Email = mapiContact.EmailAddress,
                Company = mapiContact.CompanyName,
                Title = mapiContact.JobTitle,
                PersonalHomePage = mapiContact.PersonalHomePage,
                BusinessHomePage = mapiContact.BusinessHomePage,
                AvatarBrush = ColorHelper.GetRandomColor(),
            };
        }
    }
}
