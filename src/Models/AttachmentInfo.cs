/*
 * Models an email attachment with four required string properties and builds one from an Aspose
 * MAPI attachment, copying its name, item id and extension.
 */
using Aspose.Email.Mapi;

namespace PrineRio.Models
{
    public class AttachmentInfo
    {
        public required string DisplayName { get; set; }
        public required string FileName { get; set; }
        public required string ItemId { get; set; }
        public required string Extension { get; set; }

        /// <summary>
        /// DisplayName and FileName both start as the attachment's FileName.
        /// </summary>
        public static AttachmentInfo FromMapiAttachment(MapiAttachment mapiAttachment)
        {
            return new AttachmentInfo
            {
                DisplayName = mapiAttachment.FileName,
                FileName = mapiAttachment.FileName,
                ItemId = mapiAttachment.ItemId,
                Extension = mapiAttachment.Extension
            };
        }
    }

}
