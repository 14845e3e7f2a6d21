// Reads items of a PST/OST file through libpff for the Aspose.Email stand-in written for PrineRio:
// handles with their release, errors as exceptions, and an item's MAPI properties as a property bag.
using System.Text;
using static Aspose.Email.Native.LibPff;

namespace Aspose.Email.Native
{
    internal static class Pff
    {
        /// <summary>
        /// libpff calls return 1 on success, 0 when a value is absent and -1 on error. Check
        /// accepts only 1, so an absent value also throws an IOException, with libpff's error text
        /// when there is any.
        /// </summary>
        public static void Check(int result, IntPtr error, string what)
        {
            if (result == 1) return;
            string message = ErrorText(error);
            throw new IOException($"libpff: {what} failed{(message.Length > 0 ? ": " + message : "")}");
        }

        // Returns false when libpff reports "not present" (0); throws on error (-1).
        public static bool Found(int result, IntPtr error, string what)
        {
            if (result == 0) return false;
            Check(result, error, what);
            return true;
        }

        public static string ErrorText(IntPtr error)
        {
            if (error == IntPtr.Zero) return "";
            var buffer = new byte[2048];
            libpff_error_sprint(error, buffer, (UIntPtr)buffer.Length);
            libpff_error_free(ref error);
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length).Trim();
        }

        public static byte[] Path(string path) => Encoding.UTF8.GetBytes(path + "\0");

        public static void FreeItem(ref IntPtr item)
        {
            if (item != IntPtr.Zero) { libpff_item_free(ref item, out IntPtr error); Ignore(error); }
        }

        public static void Ignore(IntPtr error)
        {
            if (error != IntPtr.Zero) libpff_error_free(ref error);
        }

        public static uint Identifier(IntPtr item)
        {
            Check(libpff_item_get_identifier(item, out uint id, out IntPtr error), error, "reading an item identifier");
            return id;
        }

        public static int RecordSetCount(IntPtr item)
        {
            Check(libpff_item_get_number_of_record_sets(item, out int count, out IntPtr error), error, "counting record sets");
            return count;
        }

        public static PropertyBag ReadProperties(IntPtr item, int recordSetIndex = 0, uint skip = 0)
        {
            var bag = new PropertyBag();
            if (recordSetIndex >= RecordSetCount(item)) return bag;
            Check(libpff_item_get_record_set_by_index(item, recordSetIndex, out IntPtr set, out IntPtr error), error, "reading a record set");
            try
            {
                Check(libpff_record_set_get_number_of_entries(set, out int count, out error), error, "counting record entries");
                for (int i = 0; i < count; i++)
                {
                    Check(libpff_record_set_get_entry_by_index(set, i, out IntPtr entry, out error), error, "reading a record entry");
                    try { ReadEntry(entry, bag, skip); }
                    finally { libpff_record_entry_free(ref entry, out error); Ignore(error); }
                }
            }
            finally
            {
                libpff_record_set_free(ref set, out error);
                Ignore(error);
            }
            return bag;
        }

        private static void ReadEntry(IntPtr entry, PropertyBag bag, uint skip)
        {
            Check(libpff_record_entry_get_entry_type(entry, out uint tag, out IntPtr error), error, "reading an entry type");
            Check(libpff_record_entry_get_value_type(entry, out uint type, out error), error, "reading a value type");
            if (tag == skip) return;

            object value;
            if (type == 0x001F || type == 0x001E)
            {
                if (!Found(libpff_record_entry_get_data_as_utf16_string_size(entry, out UIntPtr size, out error), error, "reading a string size")) return;
                var utf16 = new byte[(int)size * 2];
                if (utf16.Length > 0)
                    Check(libpff_record_entry_get_data_as_utf16_string(entry, utf16, size, out error), error, "reading a string");
                string text = Encoding.Unicode.GetString(utf16);
                // The text is cut at the first NUL, which removes the terminating zero. 0x001E
                // strings go through the same UTF-16 read as 0x001F.
                int end = text.IndexOf('\0');
                value = end < 0 ? text : text.Substring(0, end);
            }
            else
            {
                if (!Found(libpff_record_entry_get_data_size(entry, out UIntPtr size, out error), error, "reading a value size")) return;
                var data = new byte[(int)size];
                if (data.Length > 0)
                    Check(libpff_record_entry_get_data(entry, data, size, out error), error, "reading a value");
                value = Decode(type, data);
                if (value == null) return;
            }

            bag.Values[tag] = value;
            if (Found(libpff_record_entry_get_name_to_id_map_entry(entry, out IntPtr named, out error), error, "reading a named property")
                && named != IntPtr.Zero)
            {
                Check(libpff_name_to_id_map_entry_get_type(named, out byte kind, out error), error, "reading a named property type");
                if (kind != (byte)'n') return;
                Check(libpff_name_to_id_map_entry_get_number(named, out uint lid, out error), error, "reading a named property id");
                var guid = new byte[16];
                Check(libpff_name_to_id_map_entry_get_guid(named, guid, (UIntPtr)16, out error), error, "reading a property set");
                bag.Named[(new Guid(guid), lid)] = value;
            }
        }

        private static object Decode(uint type, byte[] data)
        {
            switch (type)
            {
                case 0x0002: return data.Length >= 2 ? BitConverter.ToInt16(data, 0) : null;
                case 0x0003: return data.Length >= 4 ? BitConverter.ToInt32(data, 0) : null;
                case 0x000A: return data.Length >= 4 ? BitConverter.ToInt32(data, 0) : null;
                case 0x0005: return data.Length >= 8 ? BitConverter.ToDouble(data, 0) : null;
                case 0x000B: return data.Length >= 1 ? data[0] != 0 : null;
                case 0x0014: return data.Length >= 8 ? BitConverter.ToInt64(data, 0) : null;
                case 0x0040:
                    if (data.Length < 8) return null;
                    long filetime = BitConverter.ToInt64(data, 0);
                    // DateTime.FromFileTimeUtc throws for negative values. Here zero, negatives
                    // and values at or above this bound are dropped instead, so the tag stays out
                    // of the bag and Time returns null for it.
                    if (filetime <= 0 || filetime >= 0x0CF1_D7DE_0000_0000) return null;
                    return DateTime.FromFileTimeUtc(filetime);
                default: return data;
            }
        }
    }

    internal class PropertyBag
    {
        public static readonly Guid PsetidAppointment = new Guid("00062002-0000-0000-C000-000000000046");
        public static readonly Guid PsetidTask = new Guid("00062003-0000-0000-C000-000000000046");
        public static readonly Guid PsetidAddress = new Guid("00062004-0000-0000-C000-000000000046");

        public Dictionary<uint, object> Values { get; } = new Dictionary<uint, object>();
        public Dictionary<(Guid, uint), object> Named { get; } = new Dictionary<(Guid, uint), object>();

        public T Get<T>(uint tag) => Values.TryGetValue(tag, out object value) && value is T typed ? typed : default;

        public T Get<T>(Guid propertySet, uint lid) => Named.TryGetValue((propertySet, lid), out object value) && value is T typed ? typed : default;

        public string String(uint tag) => Get<string>(tag);

        public string String(Guid propertySet, uint lid) => Get<string>(propertySet, lid);

        public DateTime? Time(uint tag) => Values.TryGetValue(tag, out object value) && value is DateTime time ? time : null;

        public DateTime? Time(Guid propertySet, uint lid) => Named.TryGetValue((propertySet, lid), out object value) && value is DateTime time ? time : null;
    }
}
