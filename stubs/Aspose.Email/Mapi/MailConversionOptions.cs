// Stand-in for Aspose.Email's MailConversionOptions: a small replacement written for this project (no options).
namespace Aspose.Email.Mapi
{
    public class MailConversionOptions
    {
    }
}
