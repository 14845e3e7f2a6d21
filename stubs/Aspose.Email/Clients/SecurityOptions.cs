// Stand-in for Aspose.Email's SecurityOptions: a small replacement written for this project (IMAP through MailKit).
namespace Aspose.Email.Clients
{
    public enum SecurityOptions
    {
        // TLS on port 993, STARTTLS where the server offers it, plain otherwise.
        Auto
    }
}
