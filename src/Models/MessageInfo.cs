/*
 * Represents one mail message for display, built from an Aspose MapiMessage by one of three
 * factory methods. They copy the same fields and differ only in the entry id and in where the
 * avatar brush comes from. The sender line, initials, body text and date/time strings are computed
 * from the stored properties on each read rather than cached. IsChecked is a generated observable
 * property, so selection changes notify bound views.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using PrineRio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Aspose.Email.Mapi;

namespace PrineRio.Models
{
    public partial class MessageInfo : ViewModelBase
    {
        public required string SenderName { get; set; }
        public required string SenderEmail { get; set; }
        public string SenderDisplay => SenderName + " <" + SenderEmail + ">";
        public required string DisplayTo { get; set; }
        public string DisplayToList { get; set; }
        public required string Subject { get; set; }
        public required string EntryId { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }
        public required bool HasAttachment { get; set; }
        public required bool IsRead { get; set; }
        public SolidColorBrush RandomColor { get; set; }
        public DateTime DateTime { get; set; }
        public string Initials => GetInitials(SenderName);
        public List<MapiAttachment> Attachments { get; set; } = new List<MapiAttachment>();

        /// <summary>
        /// The source generator turns this field into an IsChecked property that raises
        /// PropertyChanged when its value changes.
        /// </summary>
        [ObservableProperty]
        public bool isChecked = false;

        /// <summary>
        /// Drops line breaks without inserting spaces, so "a\r\nb" becomes "ab"; the \r\n pass runs
        /// first so that a Windows break leaves no stray \r behind.
        /// </summary>
        public string TrimmedBody => Body.Replace("\r\n", "").Replace("\n", "");

        /// <summary>
        /// Prefers the HTML body, falls back to the plain body, and gives an empty string when both
        /// are null or empty.
        /// </summary>
        public string DisplayBody => !string.IsNullOrEmpty(BodyHtml) ? BodyHtml : (string.IsNullOrEmpty(Body) ? "" : Body);
        /// <summary>
        /// The month name and the AM/PM text follow the current culture; the day has no leading
        /// zero and hours use a 12-hour clock.
        /// </summary>
        public string Date => DateTime.ToString("d MMM yyyy");
        public string Time => DateTime.ToString("h:mm tt");

        public StreamGeometry Icon { get; set; }

        /// <summary>
        /// Takes the upper-cased first letter of each space-separated word and keeps at most two:
        /// "north  east west" yields "NE", because the empty part from the double space is skipped.
        /// Null or empty input returns an empty string.
        /// </summary>
        public static string GetInitials(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return string.Empty;

            StringBuilder initials = new StringBuilder();
            string[] nameParts = fullName.Split(' ');

            foreach (String namePart in nameParts)
            {
                if (!string.IsNullOrEmpty(namePart))
                    initials.Append(Char.ToUpperInvariant(namePart[0]));
            }

            string result = initials.ToString();
            return result.Length > 2 ? result.Substring(0, 2) : result;
        }

        /// <summary>
        /// Every required member is set here, as the object initializer demands. An empty subject
        /// becomes "(no subject)", a null plain body becomes "", and the brush comes from
        /// ColorHelper.GetRandomColor, which depends on the current theme. HasAttachment counts
        /// only non-inline attachments, while Attachments keeps every attachment, inline ones
        /// included. DisplayToList joins recipient addresses with ";", so two recipients give two
        /// addresses separated by one semicolon.
        /// </summary>
        public static MessageInfo FromMapiMessage(MapiMessage mapiMessage, string entryId)
        {
            return new MessageInfo
            {
                SenderName = mapiMessage.SenderName,
                SenderEmail = mapiMessage.SenderEmailAddress,
                DisplayTo = mapiMessage.DisplayTo,
                DisplayToList = string.Join(";", mapiMessage.Recipients.Select(r => r.EmailAddress)),
                Subject = String.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                EntryId = entryId,
                Body = mapiMessage.Body ?? "",
                BodyHtml = mapiMessage.BodyHtml,
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = ColorHelper.GetRandomColor(),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? new List<MapiAttachment>(),
                IsRead = mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
            };
        }

        /// <summary>
        /// Same mapping as the overload above, but without a store entry id: EntryId is set to an
        /// empty string.
        /// </summary>
        public static MessageInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            return new MessageInfo
            {
                SenderName = mapiMessage.SenderName,
                SenderEmail = mapiMessage.SenderEmailAddress,
                DisplayTo = mapiMessage.DisplayTo,
                DisplayToList = string.Join(";", mapiMessage.Recipients.Select(r => r.EmailAddress)),
                Subject = String.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                EntryId = "",
                Body = mapiMessage.Body ?? "",
                BodyHtml = mapiMessage.BodyHtml,
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = ColorHelper.GetRandomColor(),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? new List<MapiAttachment>(),
                IsRead = mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
            };
        }

        /// <summary>
        /// Takes the avatar brush from colorMapper, keyed by the sender's address, instead of a
        /// random one; it contains no await, so it completes synchronously.
        /// </summary>
        public static async Task<MessageInfo> FromMapiMessageAsync(MapiMessage mapiMessage, string entryId, EmailColorMapper colorMapper)
        {
            return new MessageInfo
            {
                SenderName = mapiMessage.SenderName,
                SenderEmail = mapiMessage.SenderEmailAddress,
                DisplayTo = mapiMessage.DisplayTo,
                DisplayToList = string.Join(";", mapiMessage.Recipients.Select(r => r.EmailAddress)),
                Subject = String.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                EntryId = entryId,
                Body = mapiMessage.Body ?? "",
                BodyHtml = mapiMessage.BodyHtml,
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = colorMapper.GetColorForEmail(mapiMessage.SenderEmailAddress),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? new List<MapiAttachment>(),
                IsRead = mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
            };
        }
    }
}
