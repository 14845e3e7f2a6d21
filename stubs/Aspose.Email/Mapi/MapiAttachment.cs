// Stand-in for Aspose.Email's MapiAttachment (attachment of a PST item read through libpff), written for PrineRio.
namespace Aspose.Email.Mapi
{
    public class MapiAttachment
    {
        public string FileName { get; internal set; }
        public string LongFileName { get; internal set; }
        public string Extension { get; internal set; }
        public string MimeTag { get; internal set; }
        public string ContentId { get; internal set; }
        public bool IsInline { get; internal set; }
        public byte[] BinaryData { get; internal set; } = Array.Empty<byte>();
        public string ItemId { get; internal set; }

        public void Save(Stream stream) => stream.Write(BinaryData, 0, BinaryData.Length);
    }
}
