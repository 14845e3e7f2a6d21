// Stand-in for Aspose.Email's PersonalStorage, written for PrineRio: opens a PST/OST file through Debian's libpff.
using Aspose.Email.Mapi;
using Aspose.Email.Native;
using static Aspose.Email.Native.LibPff;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorage : IDisposable
    {
        private readonly object _sync = new object();
        private IntPtr _file;

        private PersonalStorage(string path)
        {
            string name = System.IO.Path.GetFileName(path);
            if (libpff_check_file_signature(Pff.Path(path), out IntPtr error) != 1)
            {
                Pff.Ignore(error);
                throw new InvalidDataException($"The file \"{name}\" is not a PST or OST file.");
            }
            Pff.Check(libpff_file_initialize(out _file, out error), error, "initializing");
            try
            {
                Pff.Check(libpff_file_open(_file, Pff.Path(path), 1, out error), error, "opening the file");
                RootFolder = IpmSubtreeIdentifier() is uint id ? WithItem(id, item => new FolderInfo(this, item)) : FindIpmSubtree();
            }
            catch (Exception e)
            {
                Dispose();
                throw new InvalidDataException($"The PST file \"{name}\" cannot be read ({e.Message}).", e);
            }
        }

        /// <summary>
        /// Only a FileStream is accepted here, and the file is reopened through libpff by its path;
        /// Aspose.Email's PersonalStorage reads the PST from the stream it is given.
        /// </summary>
        public static PersonalStorage FromStream(Stream stream) =>
            stream is FileStream file ? new PersonalStorage(file.Name)
                : throw new NotSupportedException("Only file streams can be opened as a PST file.");

        public FolderInfo RootFolder { get; }

        public FolderInfo GetFolderById(string entryId) => WithItem(ParseId(entryId), item => new FolderInfo(this, item));

        public MapiMessage ExtractMessage(string entryId) => ExtractMessage(ParseId(entryId));

        public MapiMessage ExtractMessage(MessageInfo messageInfo) => ExtractMessage(messageInfo.Identifier);

        public IList<MapiAttachment> ExtractAttachments(string entryId) =>
            WithItem(ParseId(entryId), item => MessageReader.ReadAttachments(item, entryId));

        internal MapiMessage ExtractMessage(uint identifier) => WithItem(identifier, MessageReader.Read);

        internal T WithItem<T>(uint identifier, Func<IntPtr, T> read)
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_file == IntPtr.Zero, this);
                IntPtr item = IntPtr.Zero;
                try
                {
                    if (!Pff.Found(libpff_file_get_item_by_identifier(_file, identifier, out item, out IntPtr error), error, "finding an item"))
                        throw new KeyNotFoundException($"No item with the entry id {identifier} in the PST file.");
                    return read(item);
                }
                finally { Pff.FreeItem(ref item); }
            }
        }

        // The IPM subtree ("Top of Personal Folders") from the message store's PidTagIpmSubtreeEntryId, whose last
        // 4 bytes are the folder's node id.
        private uint? IpmSubtreeIdentifier()
        {
            IntPtr store = IntPtr.Zero;
            try
            {
                if (!Pff.Found(libpff_file_get_message_store(_file, out store, out IntPtr error), error, "reading the message store"))
                    return null;
                byte[] entryId = Pff.ReadProperties(store).Get<byte[]>(0x35E0);
                return entryId != null && entryId.Length >= 4 ? BitConverter.ToUInt32(entryId, entryId.Length - 4) : null;
            }
            finally { Pff.FreeItem(ref store); }
        }

        // Without that entry id (an OST has none), the first folder named IPM_SUBTREE with subfolders, else the root.
        private FolderInfo FindIpmSubtree()
        {
            IntPtr root = IntPtr.Zero;
            FolderInfo rootFolder;
            try
            {
                Pff.Check(libpff_file_get_root_folder(_file, out root, out IntPtr error), error, "reading the root folder");
                rootFolder = new FolderInfo(this, root);
            }
            finally { Pff.FreeItem(ref root); }
            var level = new List<FolderInfo> { rootFolder };
            for (int depth = 0; depth < 3 && level.Count > 0; depth++)
            {
                level = level.SelectMany(f => f.GetSubFolders()).ToList();
                var subtree = level.FirstOrDefault(f => f.HasSubFolders && (f.DisplayName == "IPM_SUBTREE" || f.DisplayName == "Top of Personal Folders"));
                if (subtree != null) return subtree;
            }
            return rootFolder;
        }

        private static uint ParseId(string entryId) =>
            uint.TryParse(entryId, out uint id) ? id : throw new ArgumentException($"\"{entryId}\" is not an entry id of this PST file.");

        public void Dispose()
        {
            lock (_sync)
            {
                if (_file == IntPtr.Zero) return;
                libpff_file_close(_file, out IntPtr error);
                Pff.Ignore(error);
                libpff_file_free(ref _file, out error);
                Pff.Ignore(error);
                _file = IntPtr.Zero;
            }
        }
    }
}
