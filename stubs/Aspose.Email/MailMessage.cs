// Stand-in for Aspose.Email's MailMessage: a small replacement written for this project, holding a MimeKit message.
using MimeKit;

namespace Aspose.Email
{
    public class MailMessage
    {
        internal MailMessage(MimeMessage mime) => Mime = mime;

        internal MimeMessage Mime { get; }
    }
}
