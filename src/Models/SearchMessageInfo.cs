/*
 * Wraps a MapiMessage returned by a search together with its entry id. Recipient text is derived
 * from the wrapped message on each read, and a status icon is chosen once, at construction.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using PrineRio.ViewModels;
using System;
using System.Linq;
using Avalonia.Controls;

namespace PrineRio.Models
{
    public partial class SearchMessageInfo : ViewModelBase
    {
        public MapiMessage Message { get; set; }
        public string EntryId { get; set; }
        /// <summary>
        /// Apostrophes in the display-to text are replaced with spaces; a null or empty value
        /// yields "".
        /// </summary>
        public string DisplayTo => !string.IsNullOrEmpty(Message.DisplayTo) ? Message.DisplayTo.Replace('\'', ' ') : "";
        public string DisplayToList => string.Join(";", Message.Recipients.Select(r => r.EmailAddress));

        [ObservableProperty]
        public bool isChecked = false;
        public StreamGeometry Icon { get; set; }

        public SearchMessageInfo(MapiMessage message, string entryId)
        {
            Message = message;
            EntryId = entryId;
            IsChecked = false;
            SetIcon();
        }

        private void SetIcon()
        {
            bool isRead = Message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
            bool hasAttachment = Message.Attachments.Count > 0;

            string iconResourceKey;
            // Four cases come from the read flag and attachment presence, and here any attachment
            // counts, inline ones included.
            if (isRead && hasAttachment) iconResourceKey = "MailReadAttachRegular";
            else if (!isRead && hasAttachment) iconResourceKey = "MailUnreadAttachRegular";
            else if (isRead) iconResourceKey = "MailReadRegular";
            else iconResourceKey = "MailUnreadRegular";

            // Icon stays null when no application is running or when the resource is missing or is
            // not a StreamGeometry; it is not recomputed if the message flags change later.
            if (Application.Current?.TryFindResource(iconResourceKey, out var resource) == true && resource is StreamGeometry icon)
                Icon = icon;
        }
    }
}
