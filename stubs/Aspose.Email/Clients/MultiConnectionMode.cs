// Stand-in for Aspose.Email's MultiConnectionMode: a small replacement written for this project.
// The stand-in client always keeps one connection; the value is only stored.
namespace Aspose.Email.Clients
{
    public enum MultiConnectionMode
    {
        Default,
        Disabled,
        Auto
    }
}
