// Stand-in for Aspose.Email's MessageInfo (a message's place in a PST folder), written for PrineRio.
namespace Aspose.Email.Storage.Pst
{
    public class MessageInfo
    {
        internal MessageInfo(uint identifier) => Identifier = identifier;

        internal uint Identifier { get; }

        public string EntryIdString => Identifier.ToString();
    }
}
