/*
 * Copies the display fields of one message into change-notifying properties for a preview pane,
 * and keeps the source message in SelectedMessage. Attachments are narrowed to those not marked
 * inline, so HasAttachment counts only the attachments listed separately from the body.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Models;
using Aspose.Email.Mapi;
using System.Collections.Generic;
using System.Linq;
using PrineRio.Services;


namespace PrineRio.ViewModels
{
    public partial class MessagePreviewViewModel : ViewModelBase
    {
        [ObservableProperty]
        public string from;

        [ObservableProperty]
        public string to;

        [ObservableProperty]
        public string subject;

        [ObservableProperty]
        public string date;

        [ObservableProperty]
        public string time;

        [ObservableProperty]
        public string initials;

        [ObservableProperty]
        public SolidColorBrush randomColor;

        [ObservableProperty]
        public List<MapiAttachment> attachments;

        [ObservableProperty]
        public string bodyHtml;

        [ObservableProperty]
        private MessageInfo selectedMessage;

        [ObservableProperty]
        private TreeNode _selectedNode;


        public bool HasAttachment
        {
            // On a null list the null-conditional Count yields null, and null > 0 is false, so
            // this returns false rather than throwing.
            get { return Attachments?.Count > 0; }
        }
        /// <summary>
        /// The message must not be null, because its members are read directly with no check.
        /// </summary>
        public MessagePreviewViewModel(MessageInfo message)
        {
            From = message.SenderName;
            To = message.DisplayTo;
            Subject = message.Subject;
            Date = message.Date;
            Time = message.Time;
            Initials = message.Initials;
            RandomColor = message.RandomColor;

            // Inline attachments are dropped and a null attachment list becomes an empty one, so
            // Attachments is never null after construction; for example, two inline and one
            // regular attachment leave a single entry.
            Attachments = message.Attachments?
                            .Where(att => !att.IsInline)
                            .ToList() ?? new List<MapiAttachment>();

            BodyHtml = message.BodyHtml;
            SelectedMessage = message;
        }
    }
}
