// Stand-in for Aspose.Email's SaveOptions: a small replacement written for this project.
// Every option but DefaultHtml makes MapiMessage.Save write the MIME message.
namespace Aspose.Email
{
    public class SaveOptions
    {
        private SaveOptions() { }

        /// <summary>
        /// Untyped here; Aspose returns typed subclasses.
        /// </summary>
        public static SaveOptions DefaultEml { get; } = new();
        public static SaveOptions DefaultEmlx { get; } = new();
        public static SaveOptions DefaultMsgUnicode { get; } = new();
        public static SaveOptions DefaultHtml { get; } = new();
        public static SaveOptions DefaultMhtml { get; } = new();
        public static SaveOptions DefaultOft { get; } = new();
    }
}
