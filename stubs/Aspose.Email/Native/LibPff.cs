// P/Invoke declarations of Debian's libpff (libpff.so.1, C API of libpff.h), used by the Aspose.Email stand-in
// written for PrineRio to read PST and OST files.
using System.Runtime.InteropServices;

namespace Aspose.Email.Native
{
    internal static class LibPff
    {
        private const string Lib = "libpff.so.1";

        [DllImport(Lib)] public static extern void libpff_error_free(ref IntPtr error);
        [DllImport(Lib)] public static extern int libpff_error_sprint(IntPtr error, byte[] text, UIntPtr size);

        [DllImport(Lib)] public static extern int libpff_check_file_signature(byte[] filename, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_initialize(out IntPtr file, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_free(ref IntPtr file, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_open(IntPtr file, byte[] filename, int accessFlags, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_close(IntPtr file, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_get_message_store(IntPtr file, out IntPtr item, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_get_root_folder(IntPtr file, out IntPtr item, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_file_get_item_by_identifier(IntPtr file, uint identifier, out IntPtr item, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_item_free(ref IntPtr item, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_item_get_identifier(IntPtr item, out uint identifier, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_item_get_number_of_record_sets(IntPtr item, out int count, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_item_get_record_set_by_index(IntPtr item, int index, out IntPtr recordSet, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_record_set_free(ref IntPtr recordSet, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_set_get_number_of_entries(IntPtr recordSet, out int count, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_set_get_entry_by_index(IntPtr recordSet, int index, out IntPtr entry, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_record_entry_free(ref IntPtr entry, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_entry_type(IntPtr entry, out uint entryType, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_value_type(IntPtr entry, out uint valueType, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_name_to_id_map_entry(IntPtr entry, out IntPtr nameToIdMapEntry, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_data_size(IntPtr entry, out UIntPtr size, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_data(IntPtr entry, byte[] data, UIntPtr size, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_record_entry_get_data_as_utf16_string_size(IntPtr entry, out UIntPtr size, out IntPtr error);
        /// <summary>
        /// libpff counts this size in 16-bit characters, not bytes, so the byte array passed here
        /// must hold twice as many bytes.
        /// </summary>
        [DllImport(Lib)] public static extern int libpff_record_entry_get_data_as_utf16_string(IntPtr entry, byte[] utf16, UIntPtr size, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_name_to_id_map_entry_get_type(IntPtr nameToIdMapEntry, out byte type, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_name_to_id_map_entry_get_number(IntPtr nameToIdMapEntry, out uint number, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_name_to_id_map_entry_get_guid(IntPtr nameToIdMapEntry, byte[] guid, UIntPtr size, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_folder_get_number_of_sub_folders(IntPtr folder, out int count, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_folder_get_sub_folder(IntPtr folder, int index, out IntPtr subFolder, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_folder_get_number_of_sub_messages(IntPtr folder, out int count, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_folder_get_sub_message(IntPtr folder, int index, out IntPtr subMessage, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_message_get_number_of_attachments(IntPtr message, out int count, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_message_get_attachment(IntPtr message, int index, out IntPtr attachment, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_message_get_recipients(IntPtr message, out IntPtr recipients, out IntPtr error);

        [DllImport(Lib)] public static extern int libpff_attachment_get_type(IntPtr attachment, out int type, out IntPtr error);
        [DllImport(Lib)] public static extern int libpff_attachment_get_data_size(IntPtr attachment, out ulong size, out IntPtr error);
        [DllImport(Lib)] public static extern IntPtr libpff_attachment_data_read_buffer(IntPtr attachment, byte[] buffer, UIntPtr size, out IntPtr error);
        [DllImport(Lib)] public static extern long libpff_attachment_data_seek_offset(IntPtr attachment, long offset, int whence, out IntPtr error);
    }
}
