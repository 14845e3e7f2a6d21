/*
 * Holds a note's subject, creation date and bodies, converted from a MapiMessage, plus a generator
 * of five placeholder notes; the date and time text are taken from CreationDate.
 */
using Aspose.Email.Mapi;
using System;
using System.Collections.ObjectModel;

namespace PrineRio.Models
{
    public class NoteInfo
    {
        public required string Subject { get; set; }
        public DateTime CreationDate { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }

        public string DisplayBody => Body.Replace("\r\n", "").Replace("\n", "");
        public string Date => CreationDate.ToString("d MMM yyyy");
        public string Time => CreationDate.ToString("h:mm tt");

        public static NoteInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The explicit cast throws InvalidCastException when the converted item is not a
            // MapiNote, so callers must pass note messages only.
            var mapiNote = (MapiNote)mapiMessage.ToMapiMessageItem();
            return new NoteInfo
            {
                Subject = mapiNote.Subject,
                CreationDate = mapiNote.CreationDate,
                Body = mapiNote.Body,
                BodyHtml = mapiNote.BodyHtml,
            };
        }

        public static ObservableCollection<NoteInfo> GenerateDummyData()
        {
            var random = new Random();
            var dummyCollection = new ObservableCollection<NoteInfo>();

            // Offsets come from Next(-10, 10), whose upper bound is exclusive, so creation dates
            // range from 10 days before now to 9 days after it.
            for (int i = 0; i < 5; i++)
            {
                var note = new NoteInfo
                {
                    Subject = $"Note {i + 1}",
                    Body = $"Note {i + 1}",
                    BodyHtml = $"Note {i + 1}",
                    CreationDate = DateTime.Now.AddDays(random.Next(-10, 10))
                };

                dummyCollection.Add(note);
            }
            return dummyCollection;
        }
    }
}
