/*
 * Lists the folders of a PST file by kind: mail, calendar, contact, task and note. Each method
 * opens the file read-only with shared read access and loads it through Aspose's PersonalStorage.
 * It walks the folders returned by the root folder's EnumerateFolders and keeps those whose
 * container class or display name fits the kind. The stream and storage are disposed when the
 * method returns. Only the mail lookup consults the ignored-name set filled by the constructor, so
 * names like Calendar or Tasks stay out of the mail list while the other lookups can still pick
 * them up by name.
 */
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;

namespace PrineRio.Services
{
    public class PSTDataService : IPSTDataService
    {
        /// <summary>
        /// Display names skipped by the mail lookup. The set uses the default string comparer, so
        /// matching is exact and case-sensitive: "Sync Issues" is skipped but "sync issues" is not.
        /// </summary>
        private readonly ImmutableHashSet<string> IgnoredFolders;

        public async Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath)
        {
            List<FolderInfo> list = new List<FolderInfo>();
            // FileShare.Read lets other readers keep the file open while it is scanned; a missing
            // path throws FileNotFoundException before any folder is read.
            using (FileStream fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream))
            {
                foreach (FolderInfo item in personalStorage.RootFolder.EnumerateFolders())
                {
                    // The name check comes first, so a folder named Contacts is left out even when
                    // its container class is a mail class.
                    if (IgnoredFolders.Contains(item.DisplayName)) continue;
                    // An empty container class is accepted too, so folders without a declared
                    // class count as mail folders.
                    if (item.ContainerClass == "IPF.Note" || item.ContainerClass == "IPF.Imap" || item.ContainerClass == "")
                    {
                        list.Add(item);
                    }
                }

                // The enumeration above has already run synchronously, and awaiting the completed
                // task returns at once.
                await Task.CompletedTask;
                return list;
            }
        }

        public async Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath)
        {
            List<FolderInfo> list = new List<FolderInfo>();
            using (FileStream fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream))
            {
                foreach (FolderInfo item in personalStorage.RootFolder.EnumerateFolders())
                {
                    // Either test is enough. Contains is ordinal and case-sensitive, so "Team
                    // Calendar" matches by name but "calendar" does not.
                    if (item.ContainerClass == "IPF.Appointment" || item.DisplayName.Contains("Calendar")) { list.Add(item); }
                }

                await Task.CompletedTask;
                return list;
            }
        }

        public async Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath)
        {
            List<FolderInfo> list = new List<FolderInfo>();
            using (FileStream fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream))
            {
                foreach (FolderInfo item in personalStorage.RootFolder.EnumerateFolders())
                {
                    if (item.ContainerClass == "IPF.Contact" || item.DisplayName.Contains("Contacts")) { list.Add(item); }
                }

                await Task.CompletedTask;
                return list;
            }
        }

        public async Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath)
        {
            List<FolderInfo> list = new List<FolderInfo>();
            using (FileStream fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream))
            {
                foreach (FolderInfo item in personalStorage.RootFolder.EnumerateFolders())
                {
                    if (item.ContainerClass == "IPF.Task" || item.DisplayName.Contains("Tasks")) { list.Add(item); }
                }

                await Task.CompletedTask;
                return list;
            }
        }

        public async Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath)
        {
            List<FolderInfo> list = new List<FolderInfo>();
            using (FileStream fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage personalStorage = PersonalStorage.FromStream(fileStream))
            {
                foreach (FolderInfo item in personalStorage.RootFolder.EnumerateFolders())
                {
                    if (item.ContainerClass == "IPF.StickyNote" || item.DisplayName.Contains("Notes")) { list.Add(item); }
                }

                await Task.CompletedTask;
                return list;
            }
        }
        public PSTDataService()
        {
            IgnoredFolders = ImmutableHashSet.Create("Contacts", "Calendar", "Tasks", "Notes", "Journal", "Local Failures", "Quick Step Settings",
                "RSS Feeds", "Sync Issues", "Yammer Root", "Conflicts", "Server Failures", "Clutter", "Conversation Action Settings", "Files", "PersonMetadata");
        }

    }

}
