/*
 * Reads Outlook PST files and prepares their contents for display. PopulateTreeAsync and the three
 * Fetch methods each open the file read-only with shared reads, parse it into PersonalStorage on a
 * thread-pool task, and dispose both before returning. PopulateTreeAsync builds a TreeNode
 * hierarchy by recursing through CreateDirectoryNodeAsync while its storage is still open, and
 * both skip names in IgnoredFolders at every level. The remaining methods give overlapping
 * appointments side-by-side widths and rewrite HTML styles for a dark theme with a chain of
 * regular expressions.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PrineRio.Views;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PrineRio.Models;
using System.Collections.Immutable;
using static System.Net.Mime.MediaTypeNames;
using System.IO;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System.Globalization;
using System.Text.RegularExpressions;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using System.Text.Json;

namespace PrineRio.Helpers
{
    public static class PSTHelper
    {
        /// <summary>
        /// Compared case-insensitively, so a folder named "sync issues" is skipped as well; only
        /// whole names match, not prefixes.
        /// </summary>
        private static readonly ImmutableHashSet<string> IgnoredFolders = ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,
            "Local Failures", "Quick Step Settings", "RSS Feeds", "Sync Issues",
            "Yammer Root", "Conflicts", "Server Failures", "Clutter",
            "Conversation Action Settings", "Files", "PersonMetadata");

        public static async Task<TreeNode> PopulateTreeAsync(string PSTFilePath, IEnumerable<FolderInfo> folders)
        {
            // The root label is the file name without extension, so "C:\mail\archive.pst" shows as
            // "archive".
            var RootNode = new TreeNode(Path.GetFileNameWithoutExtension(PSTFilePath), PSTFilePath, "", 0, "PersonMailRegular", true, false, "");
            RootNode.File = PSTFilePath;
            using (var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Parsing runs on the thread pool so a large file does not block the caller; the
                // folder objects come from this storage and their whole subtrees are walked before
                // it is disposed.
                using (PersonalStorage PST = await Task.Run(() => PersonalStorage.FromStream(stream)))
                {
                    foreach (var folderInfo in folders)
                    {
                        if (!IgnoredFolders.Contains(folderInfo.DisplayName))
                        {
                            // Each passed-in folder is looked up again by entry id in this freshly
                            // opened storage, so the tree is built from this stream's objects
                            // rather than the caller's.
                            FolderInfo folder = PST.GetFolderById(folderInfo.EntryIdString);
                            RootNode.Nodes.Add(await CreateDirectoryNodeAsync(RootNode, folder, PSTFilePath));
                        }
                    }
                }
            }
            return RootNode;
        }

        /// <summary>
        /// Builds one node per folder depth-first, recording the file path, entry id and
        /// ContentCount and adding each non-ignored subfolder by recursion. The only awaits are
        /// these recursive calls, which await nothing else, so the walk completes synchronously on
        /// the caller's thread.
        /// </summary>
        public static async Task<TreeNode> CreateDirectoryNodeAsync(TreeNode parentNode, FolderInfo folderInfo, string pstFilePath)
        {
            TreeNode directoryNode = new TreeNode();
            try
            {

                string image = "FolderRegular";

                // Exact, case-sensitive match: "inbox" or "Sent items" fall to the default folder
                // icon, while "Sent" and "Sent Items" share the send icon.
                switch (folderInfo.DisplayName)
                {
                    case "Inbox":
                        image = "MailInboxRegular";
                        break;
                    case "Sent":
                        image = "SendRegular";
                        break;
                    case "Sent Items":
                        image = "SendRegular";
                        break;
                    case "Outbox":
                        image = "MailOutboxRegular";
                        break;
                    case "Drafts":
                        image = "DraftsRegular";
                        break;
                    case "Deleted Items":
                        image = "DeleteRegular";
                        break;
                    case "Junk E-mail":
                        image = "FolderJunkRegular";
                        break;
                    case "Contacts":
                        image = "ContactsRegular";
                        break;
                    case "Calendar":
                        image = "CalendarRegular";
                        break;
                    case "Tasks":
                        image = "TaskListRegular";
                        break;
                    case "Notes":
                        image = "NoteRegular";
                        break;
                    case "Journals":
                        image = "NotebookRegular";
                        break;
                    default:
                        image = "FolderRegular";
                        break;
                }


                // Slash-joined path from the root: a parent FullPath "Inbox" and folder "Work"
                // give "Inbox/Work"; an empty parent path yields just "Work".
                var fullPath = string.IsNullOrEmpty(parentNode.FullPath) ? folderInfo.DisplayName : parentNode.FullPath + "/" + folderInfo.DisplayName;
                directoryNode = new TreeNode(folderInfo.DisplayName, pstFilePath, folderInfo.EntryIdString, folderInfo.ContentCount, image, true, true, "");
                directoryNode.FullPath = fullPath;
                if (folderInfo.HasSubFolders)
                {
                    foreach (var subFolder in folderInfo.GetSubFolders())
                    {
                        if (!IgnoredFolders.Contains(subFolder.DisplayName))
                        {
                            directoryNode.Nodes.Add(await CreateDirectoryNodeAsync(directoryNode, subFolder, pstFilePath));
                        }
                    }
                }

            }
            catch (Exception)
            {
                throw; // a folder that cannot be read is reported, not shown blank or without its subfolders
            }
            return directoryNode;
        }

        /// <summary>
        /// Sorts by the type's default ordering, then makes one forward pass that groups runs of
        /// chained overlaps and gives each member of a run an equal share of the width, side by
        /// side. The instances are the same objects as in the input, so their Width and XOffset
        /// change there too. An empty input returns an empty collection.
        /// </summary>
        public static Task<ObservableCollection<AppointmentInfo>> AdjustOverlappingAppointments(ObservableCollection<AppointmentInfo> Appointments)
        {
            var list = Appointments.OrderBy(a => a).ToList();

            int count = list.Count;

            // Use a linear scan approach to find overlapping appointments
            int i = 0; // Start of a potential overlap sequence
            int j = 1; // End of a potential overlap sequence

            while (i < count)
            {
                // Appointments that end at or before the next one starts get full width; touching
                // ends do not count as overlap.
                while (j < count && list[i].EndDate <= list[j].StartDate)
                {
                    // No overlap, reset width for a single occurrence
                    list[i].Width = 1;
                    i = j;
                    j++;
                }


                // Extends the run while the latest end seen so far passes the next start, so a
                // long appointment pulls in later ones that miss their neighbours. Example:
                // 9:00–10:00, 9:30–11:00, 10:30–12:00 form one run, because 10:30 is before the
                // running end of 11:00.
                int start = i;
                var end = list[i].EndDate;
                while (j < count && end > list[j].StartDate)
                {
                    if (list[j].EndDate > end) end = list[j].EndDate;
                    i = j;
                    j++;
                }

                // j is always at least start + 1 here, so a lone appointment forms a run of one
                // with width 1 and offset 0. In the example above, overlaps is 3, each width is
                // 1/3, and the offsets are 0, 1/3 and 2/3.
                if (j > start)
                {
                    int overlaps = j - start;
                    double width = 1.0 / overlaps;

                    double offset = 0;
                    for (int k = start; k < j; k++)
                    {
                        list[k].Width = width;
                        list[k].XOffset = offset;
                        offset += width;
                    }
                }

                i = j;
                j++;
            }

            return Task.FromResult(new ObservableCollection<AppointmentInfo>(list));
        }

        /// <summary>
        /// Strict comparisons mean an appointment ending at 10:00 and one starting at 10:00 do not
        /// overlap, which matches the &lt;= test in the scan.
        /// </summary>
        public static bool IsOverlapping(AppointmentInfo a1, AppointmentInfo a2)
        {
            return a1.StartDate < a2.EndDate && a1.EndDate > a2.StartDate;
        }

        /// <summary>
        /// Reads every item in the folder and groups it under its start date formatted "d-MM-yy",
        /// so 5 March 2024 gets the key "5-03-24". The explicit cast expects each item to be a
        /// calendar entry and throws for any other kind.
        /// </summary>
        public static async Task<Dictionary<string, List<MapiCalendar>>> FetchCalendarItemsForDateAsync(string pstFilePath, string entryIdString)
        {
            var calendarItems = new Dictionary<string, List<MapiCalendar>>();
            using (var stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var pst = await Task.Run(() => PersonalStorage.FromStream(stream)))
                {
                    var folder = pst.GetFolderById(entryIdString);
                    var messages = folder.EnumerateMapiMessages();
                    foreach (MapiMessage message in messages)
                    {
                        var calendarItem = (MapiCalendar)message.ToMapiMessageItem();
                        var dateKey = calendarItem.StartDate.ToString("d-MM-yy");
                        if (!calendarItems.ContainsKey(dateKey))
                        {
                            calendarItems[dateKey] = new List<MapiCalendar>();
                        }
                        calendarItems[dateKey].Add(calendarItem);
                    }
                }
            }

            return calendarItems;
        }

        /// <summary>
        /// Null or empty html returns a blank page in the background colour before the colour check
        /// runs, so that case never throws. Otherwise the order is: wrap in html/body if either tag
        /// is missing, rewrite style declarations, convert bgcolor/color attributes into style
        /// attributes, rewrite each declaration inside style attributes, then add a head stylesheet
        /// and inline styles.
        /// </summary>
        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor, string borderColor)
        {
            if (string.IsNullOrEmpty(html))
            {
                return $"<html><body style=\"background-color: {backgroundColor};\"></body></html>";
            }

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor) || string.IsNullOrEmpty(borderColor))
            {
                throw new ArgumentException("Background, foreground, and border colors cannot be null or empty.");
            }

            // Check and preserve HTML and body tags
            bool hasHtmlTag = Regex.IsMatch(html, @"(?i)<html[^>]*>", RegexOptions.Compiled);
            bool hasBodyTag = Regex.IsMatch(html, @"(?i)<body[^>]*>", RegexOptions.Compiled);

            if (!hasHtmlTag || !hasBodyTag)
            {
                // Wrap the content in <html> and <body> tags to ensure inheritance
                html = $"<html><body>{html}</body></html>";
            }

            // Replace existing background color properties
            html = Regex.Replace(html,
                @"(?i)(<[^>]+style=[""'][^""']*?)background(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1background-color:{backgroundColor}!important;",
                RegexOptions.Compiled);

            // Replace existing foreground color properties (not the color of background-color or border-color)
            html = Regex.Replace(html,
                @"(?i)(<[^>]+style=[""'][^""']*?)(?<![\w-])color:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1color:{foregroundColor}!important;",
                RegexOptions.Compiled);

            // Replace existing border color properties
            html = Regex.Replace(html,
                @"(?i)(<[^>]+style=[""'][^""']*?)border(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1border-color:{borderColor}!important;",
                RegexOptions.Compiled);

            // Replace any hardcoded background color attributes
            html = Regex.Replace(html,
                @"(?i)(<[^>]+)(bgcolor=[""'][^""']*[""'])",
                $"$1style=\"background-color:{backgroundColor}!important;\"",
                RegexOptions.Compiled);

            // Replace any hardcoded color attributes
            html = Regex.Replace(html,
                @"(?i)(<[^>]+)(color=[""'][^""']*[""'])",
                $"$1style=\"color:{foregroundColor}!important;\"",
                RegexOptions.Compiled);

            // Directly update existing style attributes
            html = Regex.Replace(html, @"(?i)(<[^>]+)(style=[""'][^""']*[""'])", m =>
            {
                // Each earlier style pass changes at most the first matching declaration per tag,
                // because every match must start at '<'. This evaluator reaches all declarations,
                // including the style attributes just created from bgcolor and color.
                string beforeStyle = m.Groups[1].Value;
                string originalStyle = m.Groups[2].Value;
                // Strips the 7-character prefix (style= plus its quote) and the closing quote, so
                // style="color:red" (17 characters) yields color:red. The attribute is rebuilt
                // with double quotes even if it used single quotes.
                var updatedStyle = originalStyle.Substring(7, originalStyle.Length - 8)
                    .Split(';')
                    .Select(declaration =>
                    {
                        var parts = declaration.Split(':');
                        // A value holding another colon, such as url(http:...), splits into more
                        // than two parts and is kept unchanged; so is the empty piece left after a
                        // trailing semicolon.
                        if (parts.Length != 2)
                        {
                            return declaration;
                        }
                        // Names are trimmed and lower-cased, so " Background-Color" matches. The
                        // shorthands background and border are replaced whole by a colour-only
                        // declaration, which drops any image, width or line style they carried.
                        var property = parts[0].Trim().ToLower();
                        if (property == "background-color" || property == "background")
                        {
                            return $"background-color:{backgroundColor}!important";
                        }
                        else if (property == "color")
                        {
                            return $"color:{foregroundColor}!important";
                        }
                        else if (property == "border-color" || property == "border")
                        {
                            return $"border-color:{borderColor}!important";
                        }
                        return declaration;
                    });
                return $"{beforeStyle}style=\"{string.Join(";", updatedStyle)}\"";
            }, RegexOptions.Compiled);

            // Apply broad styling to elements in the head section
            html = Regex.Replace(html, @"(?i)<head\b[^>]*>", m => // not <header>
                $"{m.Value}<style>body, table, td, tr, p, div, span, a, h1, h2, h3, h4, h5, h6 {{ background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important; }}</style>",
                RegexOptions.Compiled);

            // Ensure the entire document and body are styled properly without breaking inheritance
            html = Regex.Replace(html, @"(?i)(<html[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);
            // Like the html line above, appends a style attribute to the body start tag. This runs
            // after the per-declaration pass, so the new attributes are not reprocessed.
            html = Regex.Replace(html, @"(?i)(<body[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);

            // Directly handle elements like tables and cells
            string tableCellStyle = $"style=\"background-color:{backgroundColor}!important;color:{foregroundColor}!important;border-color:{borderColor}!important;\"";
            // Each table, td and tr start tag gets an extra style attribute setting all three
            // colours; the heading pass below sets only text and border colour.
            html = Regex.Replace(html, @"(?i)(<table[^>]*)>", "$1 " + tableCellStyle + ">", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<td[^>]*)>", "$1 " + tableCellStyle + ">", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<tr[^>]*)>", "$1 " + tableCellStyle + ">", RegexOptions.Compiled);

            // Ensure headers (h1 to h6) are styled properly
            html = Regex.Replace(html, @"(?i)(<h[1-6][^>]*)>", $"$1 style=\"color:{foregroundColor}!important;border-color:{borderColor}!important;\">", RegexOptions.Compiled);

            return html;
        }

        /// <summary>
        /// Keeps attachments that have a non-empty long file name, are not inline, and whose name
        /// does not contain ".msg" anywhere, case-sensitively. So "a.msg.zip" is dropped but
        /// "MAIL.MSG" is kept. With no matches the result is an empty list.
        /// </summary>
        public static async Task<IEnumerable<MapiAttachment>> FetchAttachmentsAsync(string PSTFilePath, string entryId)
        {


            using (var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var attachmentList = new List<MapiAttachment>();
                using (PersonalStorage pst = await Task.Run(() => PersonalStorage.FromStream(stream)))
                {
                    var attachments = pst.ExtractAttachments(entryId);

                    if (attachments.Count > 0)
                    {
                        foreach (var attach in attachments)
                        {
                            if (!string.IsNullOrEmpty(attach.LongFileName) && !attach.LongFileName.Contains(".msg") && !attach.IsInline)
                            {
                                attachmentList.Add(attach);
                            }
                        }
                    }
                }

                return attachmentList;
            }

        }

        /// <summary>
        /// Parses the whole file on every call and returns ExtractMessage's result for the entry
        /// id; the storage and stream are disposed before the caller receives it.
        /// </summary>
        public static async Task<MapiMessage> FetchMessageAsync(string PSTFilePath, string entryId)
        {
            MapiMessage message = null;
            using (var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (PersonalStorage pst = await Task.Run(() => PersonalStorage.FromStream(stream)))
                {
                    message = pst.ExtractMessage(entryId);
                }

                return message;
            }
        }
    }
}
