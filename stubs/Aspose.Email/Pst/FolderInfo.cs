// Stand-in for Aspose.Email's FolderInfo (a PST folder read through libpff), written for PrineRio.
using Aspose.Email.Mapi;
using Aspose.Email.Native;
using Aspose.Email.Tools.Search;
using static Aspose.Email.Native.LibPff;

namespace Aspose.Email.Storage.Pst
{
    public class FolderInfo
    {
        private readonly PersonalStorage _storage;
        private readonly uint _identifier;

        internal FolderInfo(PersonalStorage storage, IntPtr item)
        {
            _storage = storage;
            _identifier = Pff.Identifier(item);
            var properties = Pff.ReadProperties(item);
            DisplayName = properties.String(0x3001) ?? "";
            ContainerClass = properties.String(0x3613) ?? "";
            Pff.Check(libpff_folder_get_number_of_sub_messages(item, out int messages, out IntPtr error), error, "counting messages");
            Pff.Check(libpff_folder_get_number_of_sub_folders(item, out int folders, out error), error, "counting folders");
            ContentCount = messages;
            HasSubFolders = folders > 0;
        }

        public string DisplayName { get; }
        public string ContainerClass { get; }
        /// <summary>
        /// This is the libpff item identifier in decimal, not the folder's MAPI entry ID that
        /// Aspose.Email gives here.
        /// </summary>
        public string EntryIdString => _identifier.ToString();
        public int ContentCount { get; }
        public bool HasSubFolders { get; }

        public IList<FolderInfo> GetSubFolders() => _storage.WithItem(_identifier, item =>
        {
            Pff.Check(libpff_folder_get_number_of_sub_folders(item, out int count, out IntPtr error), error, "counting folders");
            var folders = new List<FolderInfo>(count);
            for (int i = 0; i < count; i++)
            {
                Pff.Check(libpff_folder_get_sub_folder(item, i, out IntPtr sub, out error), error, "reading a folder");
                try { folders.Add(new FolderInfo(_storage, sub)); }
                finally { Pff.FreeItem(ref sub); }
            }
            return folders;
        });

        public IEnumerable<FolderInfo> EnumerateFolders() => GetSubFolders();

        public IEnumerable<string> EnumerateMessagesEntryId() => MessageIdentifiers(0, int.MaxValue).Select(id => id.ToString());

        public IEnumerable<MessageInfo> EnumerateMessages() => GetContents();

        public IEnumerable<MapiMessage> EnumerateMapiMessages()
        {
            foreach (uint id in MessageIdentifiers(0, int.MaxValue))
                yield return _storage.ExtractMessage(id);
        }

        public IList<MessageInfo> GetContents() => GetContents(0, int.MaxValue);

        public IList<MessageInfo> GetContents(int startIndex, int count) =>
            MessageIdentifiers(startIndex, count).Select(id => new MessageInfo(id)).ToList();

        public IList<MessageInfo> GetContents(MailQuery query) =>
            GetContents().Where(m => query.Matches(_storage.ExtractMessage(m.Identifier))).ToList();

        private List<uint> MessageIdentifiers(int startIndex, int count) => _storage.WithItem(_identifier, item =>
        {
            Pff.Check(libpff_folder_get_number_of_sub_messages(item, out int total, out IntPtr error), error, "counting messages");
            var identifiers = new List<uint>();
            for (int i = Math.Max(startIndex, 0); i < total && identifiers.Count < count; i++)
            {
                Pff.Check(libpff_folder_get_sub_message(item, i, out IntPtr message, out error), error, "reading a message");
                try { identifiers.Add(Pff.Identifier(message)); }
                finally { Pff.FreeItem(ref message); }
            }
            return identifiers;
        });
    }
}
