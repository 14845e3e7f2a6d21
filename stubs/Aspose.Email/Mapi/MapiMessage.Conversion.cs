// Stand-in for Aspose.Email's MapiMessage conversion and saving: a small replacement written for this project,
// building the MIME message with MimeKit.
using System.Net;
using System.Text;
using MimeKit;

namespace Aspose.Email.Mapi
{
    public partial class MapiMessage
    {
        /// <summary>
        /// The options argument is never read, whereas Aspose.Email uses it to steer the
        /// conversion.
        /// </summary>
        public MailMessage ToMailMessage(MailConversionOptions options)
        {
            var mime = new MimeMessage();
            mime.From.Add(new MailboxAddress(SenderName ?? "", SenderEmailAddress ?? ""));
            foreach (var r in Recipients ?? [])
            {
                var list = r.RecipientType switch
                {
                    MapiRecipientType.MAPI_TO => mime.To,
                    MapiRecipientType.MAPI_CC => mime.Cc,
                    MapiRecipientType.MAPI_BCC => mime.Bcc,
                    _ => null
                };
                list?.Add(new MailboxAddress(r.DisplayName ?? "", r.EmailAddress ?? ""));
            }
            mime.Subject = Subject ?? "";
            if (DeliveryTime != default)
                mime.Date = new DateTimeOffset(DeliveryTime);
            if (!string.IsNullOrEmpty(InternetMessageId))
                mime.MessageId = InternetMessageId.Trim().Trim('<', '>');

            var builder = new BodyBuilder { TextBody = Body, HtmlBody = string.IsNullOrEmpty(BodyHtml) ? null : BodyHtml };
            foreach (var a in Attachments ?? [])
            {
                var name = !string.IsNullOrEmpty(a.LongFileName) ? a.LongFileName : !string.IsNullOrEmpty(a.FileName) ? a.FileName : "attachment" + a.Extension;
                var data = a.BinaryData ?? [];
                var inline = a.IsInline && !string.IsNullOrEmpty(a.ContentId) && builder.HtmlBody != null;
                var parts = inline ? builder.LinkedResources : builder.Attachments;
                var entity = ContentType.TryParse(a.MimeTag ?? "", out var type) ? parts.Add(name, data, type) : parts.Add(name, data);
                if (inline)
                    entity.ContentId = a.ContentId.Trim('<', '>');
            }
            mime.Body = builder.ToMessageBody();
            return new MailMessage(mime);
        }

        public void Save(Stream stream, SaveOptions options)
        {
            if (options == SaveOptions.DefaultHtml)
            {
                var html = !string.IsNullOrEmpty(BodyHtml) ? BodyHtml : "<pre>" + WebUtility.HtmlEncode(Body ?? "") + "</pre>";
                var bytes = Encoding.UTF8.GetBytes(html);
                stream.Write(bytes, 0, bytes.Length);
                return;
            }
            // Every option other than DefaultHtml writes MIME here, including MSG options, which
            // Aspose.Email saves as Outlook MSG.
            ToMailMessage(new MailConversionOptions()).Mime.WriteTo(stream);
        }
    }
}
