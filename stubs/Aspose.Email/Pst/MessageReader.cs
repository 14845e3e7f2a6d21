// Builds the Aspose.Email stand-in's MapiMessage (and its calendar/contact/task/note view) from a PST item read
// through libpff, written for PrineRio.
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Native;
using static Aspose.Email.Native.LibPff;

namespace Aspose.Email.Storage.Pst
{
    internal static class MessageReader
    {
        static MessageReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public static MapiMessage Read(IntPtr item)
        {
            var p = Pff.ReadProperties(item);
            uint identifier = Pff.Identifier(item);
            var message = new MapiMessage
            {
                Subject = Subject(p.String(0x0037)),
                SenderName = p.String(0x0C1A) ?? p.String(0x0042),
                SenderEmailAddress = p.String(0x5D01) ?? p.String(0x0C1F) ?? p.String(0x5D02) ?? p.String(0x0065),
                DisplayTo = p.String(0x0E04),
                DisplayCc = p.String(0x0E03),
                DisplayBcc = p.String(0x0E02),
                Body = p.String(0x1000),
                BodyHtml = Html(p),
                MessageClass = p.String(0x001A) ?? "",
                InternetMessageId = p.String(0x1035),
                DeliveryTime = Local(p.Time(0x0E06) ?? p.Time(0x0039) ?? p.Time(0x3007)),
                Flags = (MapiMessageFlags)p.Get<int>(0x0E07),
                Recipients = ReadRecipients(item),
            };
            message.Attachments = ReadAttachments(item, identifier.ToString(), message.BodyHtml);
            message.Item = ItemView(message, p);
            return message;
        }

        private static string Subject(string subject) =>
            subject != null && subject.Length >= 2 && subject[0] == '\u0001' ? subject.Substring(2) : subject;

        private static DateTime Local(DateTime? utc) => utc?.ToLocalTime() ?? DateTime.MinValue;

        private static string Html(PropertyBag p)
        {
            if (p.Values.TryGetValue(0x1013, out object value) && value is string text) return text;
            if (value is not byte[] bytes) return null;
            int codepage = p.Get<int>(0x3FDE);
            if (codepage == 0) codepage = p.Get<int>(0x3FFD);
            Encoding encoding;
            try { encoding = codepage > 0 ? Encoding.GetEncoding(codepage) : Encoding.UTF8; }
            catch (Exception) { encoding = Encoding.UTF8; }
            return encoding.GetString(bytes).TrimEnd('\0');
        }

        private static IList<MapiRecipient> ReadRecipients(IntPtr item)
        {
            var recipients = new List<MapiRecipient>();
            if (!Pff.Found(libpff_message_get_recipients(item, out IntPtr table, out IntPtr error), error, "reading recipients"))
                return recipients;
            try
            {
                int rows = Pff.RecordSetCount(table);
                for (int i = 0; i < rows; i++)
                {
                    var p = Pff.ReadProperties(table, i);
                    recipients.Add(new MapiRecipient
                    {
                        DisplayName = p.String(0x3001),
                        EmailAddress = p.String(0x39FE) ?? p.String(0x3003),
                        RecipientType = (MapiRecipientType)(p.Get<int>(0x0C15) & 0x3),
                    });
                }
            }
            finally { Pff.FreeItem(ref table); }
            return recipients;
        }

        public static IList<MapiAttachment> ReadAttachments(IntPtr item, string entryId) =>
            ReadAttachments(item, entryId, Html(Pff.ReadProperties(item)));

        private static IList<MapiAttachment> ReadAttachments(IntPtr item, string entryId, string html)
        {
            Pff.Check(libpff_message_get_number_of_attachments(item, out int count, out IntPtr error), error, "counting attachments");
            var attachments = new List<MapiAttachment>(count);
            for (int i = 0; i < count; i++)
            {
                Pff.Check(libpff_message_get_attachment(item, i, out IntPtr attachment, out error), error, "reading an attachment");
                try
                {
                    var p = Pff.ReadProperties(attachment, 0, skip: 0x3701);
                    string longName = p.String(0x3707) ?? p.String(0x3704);
                    string fileName = longName ?? p.String(0x3001);
                    string contentId = p.String(0x3712);
                    bool referenced = !string.IsNullOrEmpty(contentId) && html?.Contains("cid:" + contentId, StringComparison.OrdinalIgnoreCase) == true;
                    attachments.Add(new MapiAttachment
                    {
                        FileName = fileName,
                        LongFileName = longName,
                        Extension = p.String(0x3703) ?? (fileName == null ? null : Path.GetExtension(fileName)),
                        MimeTag = p.String(0x370E),
                        ContentId = contentId,
                        IsInline = p.Get<bool>(0x7FFE) || referenced,
                        BinaryData = ReadData(attachment),
                        ItemId = $"{entryId}:{i}",
                    });
                }
                finally { Pff.FreeItem(ref attachment); }
            }
            return attachments;
        }

        private static byte[] ReadData(IntPtr attachment)
        {
            Pff.Check(libpff_attachment_get_type(attachment, out int type, out IntPtr error), error, "reading an attachment type");
            if (type != 'd') return Array.Empty<byte>();
            Pff.Check(libpff_attachment_get_data_size(attachment, out ulong size, out error), error, "reading an attachment size");
            var data = new byte[size];
            libpff_attachment_data_seek_offset(attachment, 0, 0, out error);
            Pff.Ignore(error);
            int offset = 0;
            var buffer = new byte[Math.Min(data.Length, 1 << 20)];
            while (offset < data.Length)
            {
                long read = (long)libpff_attachment_data_read_buffer(attachment, buffer, (UIntPtr)Math.Min(buffer.Length, data.Length - offset), out error);
                if (read <= 0) { Pff.Check(-1, error, "reading attachment data"); }
                Array.Copy(buffer, 0, data, offset, read);
                offset += (int)read;
            }
            return data;
        }

        private static IMapiMessageItem ItemView(MapiMessage message, PropertyBag p)
        {
            string messageClass = message.MessageClass;
            if (IsClass(messageClass, "IPM.Appointment"))
            {
                return new MapiCalendar
                {
                    Subject = message.Subject,
                    Location = p.String(PropertyBag.PsetidAppointment, 0x8208),
                    Body = message.Body,
                    StartDate = Local(p.Time(PropertyBag.PsetidAppointment, 0x820D) ?? p.Time(0x0060)),
                    EndDate = Local(p.Time(PropertyBag.PsetidAppointment, 0x820E) ?? p.Time(0x0061)),
                    IsAllDay = p.Get<bool>(PropertyBag.PsetidAppointment, 0x8215),
                    Recurrence = Recurrence(p.Get<byte[]>(PropertyBag.PsetidAppointment, 0x8216)),
                };
            }
            if (IsClass(messageClass, "IPM.Contact"))
            {
                return new MapiContact
                {
                    DisplayName = p.String(0x3001) ?? message.Subject,
                    CompanyName = p.String(0x3A16),
                    JobTitle = p.String(0x3A17),
                    HomePhone = p.String(0x3A09),
                    BusinessPhone = p.String(0x3A08),
                    MobilePhone = p.String(0x3A1C),
                    EmailAddress = p.String(PropertyBag.PsetidAddress, 0x8083),
                    PersonalHomePage = p.String(0x3A50),
                    BusinessHomePage = p.String(0x3A51),
                };
            }
            if (IsClass(messageClass, "IPM.Task"))
            {
                return new MapiTask
                {
                    Subject = message.Subject,
                    // PidLidTaskStartDate / PidLidTaskDueDate hold the day in the user's own time zone.
                    StartDate = DateTime.SpecifyKind(p.Time(PropertyBag.PsetidTask, 0x8104) ?? DateTime.MinValue, DateTimeKind.Local),
                    DueDate = DateTime.SpecifyKind(p.Time(PropertyBag.PsetidTask, 0x8105) ?? DateTime.MinValue, DateTimeKind.Local),
                    Status = (MapiTaskStatus)p.Get<int>(PropertyBag.PsetidTask, 0x8101),
                    State = (MapiTaskState)p.Get<int>(PropertyBag.PsetidTask, 0x8113),
                };
            }
            if (IsClass(messageClass, "IPM.StickyNote"))
            {
                return new MapiNote
                {
                    Subject = message.Subject,
                    CreationDate = Local(p.Time(0x3007)),
                    Body = message.Body ?? "",
                    BodyHtml = message.BodyHtml,
                };
            }
            return null;
        }

        private static bool IsClass(string messageClass, string name) =>
            messageClass.Equals(name, StringComparison.OrdinalIgnoreCase) || messageClass.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase);

        // PidLidAppointmentRecur ([MS-OXOCAL] 2.2.1.44): the range and the original dates of deleted or changed
        // occurrences (minutes since 1601).
        private static MapiCalendarEventRecurrence Recurrence(byte[] blob)
        {
            if (blob == null || blob.Length < 22) return null;
            try
            {
                var reader = new BinaryReader(new MemoryStream(blob));
                reader.ReadBytes(6);
                ushort patternType = reader.ReadUInt16();
                reader.ReadBytes(14);
                reader.ReadBytes(patternType switch { 0 => 0, 1 => 4, 2 or 4 or 0xA or 0xC => 4, _ => 8 });
                reader.ReadBytes(12);
                var exceptions = new List<MapiCalendarExceptionInfo>();
                int deleted = reader.ReadInt32();
                for (int i = 0; i < deleted; i++)
                    exceptions.Add(new MapiCalendarExceptionInfo { OriginalStartDate = Minutes(reader.ReadUInt32()) });
                int modified = reader.ReadInt32();
                // Changed occurrences are only skipped here, so Exceptions lists the deleted ones
                // alone and the pattern has no frequency or interval, unlike Aspose.Email, which
                // reads the whole recurrence pattern.
                reader.ReadBytes(4 * modified);
                var pattern = new MapiCalendarRecurrencePattern
                {
                    StartDate = Minutes(reader.ReadUInt32()),
                    EndDate = Minutes(reader.ReadUInt32()),
                    Exceptions = exceptions,
                };
                return new MapiCalendarEventRecurrence { RecurrencePattern = pattern, IsException = exceptions.Count > 0 };
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        private static DateTime Minutes(uint minutes) =>
            minutes >= 0x5AE980DF ? DateTime.MaxValue : new DateTime(1601, 1, 1).AddMinutes(minutes);
    }
}
