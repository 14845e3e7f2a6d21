/*
 * Builds and manages a list of past migration runs, each read from a subfolder of the local
 * application data folder. LoadHistoryData scans those subfolders on a background thread and turns
 * each valid one into a HistoryInfo through LoadHistoryFromIncremental. It fills HistoryCollection
 * newest first, and GetTotalCount walks the run's PST folder tree to add an item total.
 * DeleteHistory removes a run's folder from disk and drops its entry only once the folder is gone,
 * while OpenInFileExplorer hands a path to the shell.
 */
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using PrineRio.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PrineRio.ViewModels
{
    public partial class HistoryWindowViewModel : ViewModelBase
    {

        /// <summary>
        /// Folder display names whose contents GetTotalCount leaves out of a PST's total, unless
        /// the folder's container class is IPF.Note (mail).
        /// </summary>
        private ImmutableHashSet<string> IgnoredFolders;

        public ObservableCollection<HistoryInfo> HistoryCollection { get; set; }

        [ObservableProperty]
        public bool isLoading;

        public HistoryWindowViewModel()
        {
            HistoryCollection = new ObservableCollection<HistoryInfo>();
            IgnoredFolders = ImmutableHashSet.Create("Contacts", "Calendar", "Tasks", "Notes", "Journal", "Local Failures", "Quick Step Settings",
                "RSS Feeds", "Sync Issues", "Yammer Root", "Conflicts", "Server Failures", "Clutter", "Conversation Action Settings", "Files", "PersonMetadata");
        }

        [RelayCommand]
        public async Task OpenInFileExplorer(string path)
        {
            // Path.Exists accepts both files and directories. With UseShellExecute the shell opens
            // a folder in the file browser and a file with its associated program, and Task.Run
            // keeps the process start off the calling thread.
            if (!string.IsNullOrEmpty(path) && Path.Exists(path))
            {
                await Task.Run(() =>
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                });
                
            }

        }

        [RelayCommand]
        public async Task DeleteHistory(HistoryInfo info)
        {
            if (info == null)
                return;

            // Entries flagged as failed processing are left alone: nothing is deleted and the
            // entry stays in the list.
            if (info.IsFailedProcessing)
                return;


            try
            {
                
                // Directory.Exists returns false for a null or empty path, so an entry without a
                // folder path skips deletion and is simply removed in the finally block.
                string folder = info.DbFolderPath;

                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    // Offload the heavy IO work to background thread
                    await Task.Run(() =>
                    {
                        try
                        {
                            Directory.Delete(folder, recursive: true);
                        }
                        catch (IOException)
                        {
                            // Deletion can fail on read-only files, so every file's attributes are
                            // reset to Normal and the delete is retried once. A second failure is
                            // swallowed, leaving the finally block to decide whether the entry
                            // stays.
                            try
                            {
                                foreach (var file in Directory.EnumerateFiles(
                                             folder, "*",
                                             SearchOption.AllDirectories))
                                {
                                    File.SetAttributes(file, FileAttributes.Normal);
                                }

                                Directory.Delete(folder, recursive: true);
                            }
                            catch { }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            try
                            {
                                foreach (var file in Directory.EnumerateFiles(
                                             folder, "*",
                                             SearchOption.AllDirectories))
                                {
                                    File.SetAttributes(file, FileAttributes.Normal);
                                }

                                Directory.Delete(folder, recursive: true);
                            }
                            catch { }
                        }
                    });
                }
            }
            catch
            {
            }
            finally
            {
                if (HistoryCollection.Contains(info) && !Directory.Exists(info.DbFolderPath)) // a folder that could not be deleted stays listed
                {
                    HistoryCollection.Remove(info);
                }
            }
        }


        public async Task LoadHistoryData()
        {
            IsLoading = true;
            HistoryCollection.Clear();

           // The Create option makes the local application data folder if it is missing, but not
           // the tool's own subfolder, so without that subfolder the load ends with an empty list.
           string appFolder = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                                "NordeLix PST To IMAP Migration Tool"
                            );

            if (!Directory.Exists(appFolder))
            {
                IsLoading = false;
                return;
            }

            // The scan runs on the thread pool and returns a plain list. The collection is filled
            // only after the await, sorted newest first, with undated entries ranked as
            // DateTime.MinValue and therefore last.
            var historyItems = await Task.Run(async () =>
            {
               
                var result = new List<HistoryInfo>();

                var directories = Directory.GetDirectories(appFolder);

                foreach (var folder in directories)
                {
                    try
                    {

                        // The browser control's data folder sits beside the run folders and is not
                        // itself a run.
                        if (folder.Contains("WebView2UserData")) continue;
                        
                        // Detect valid incremental folder
                        string infoTxt = Path.Combine(folder, "info.txt");
                        string successDb = Path.Combine(folder, "success.db");
                        string skippedDb = Path.Combine(folder, "skipped.db");
                        string failedDb = Path.Combine(folder, "failed.db");

                        // A run folder counts as valid only if it has info.txt plus at least one
                        // of the success, skipped or failed stores, which are checked as
                        // directories rather than files.
                        if (!File.Exists(infoTxt) ||
                            (!Directory.Exists(successDb) &&
                             !Directory.Exists(skippedDb) &&
                             !Directory.Exists(failedDb)))
                        {
                            Console.WriteLine($"Skipping invalid folder: {folder}");
                            continue;
                        }

                        // SAFE — open db again for this folder only
                        var history = await LoadHistoryFromIncremental(folder);
                        result.Add(history);
                        
                        
                    }
                    catch (Exception ex)
                    {
                        // A folder that throws while being read is logged and left out, so one
                        // broken run does not stop the others from loading.
                        Console.WriteLine($"Error reading {folder}: {ex.Message}");
                    }
                }

                return result;
            });


            // update UI collection
            foreach (var item in historyItems.OrderByDescending(h => h.Date ?? DateTime.MinValue))
                HistoryCollection.Add(item);

            IsLoading = false;
        }


        private async Task<HistoryInfo> LoadHistoryFromIncremental(string dbFolderPath)
        {
            string pstPath = "Unknown";
            string userEmail = "Unknown";
            string logPath = "Unknown";

            int success = 0, skipped = 0, failed = 0;

            // SAFE isolated IncrementalHelper instance
            using (var helper = new IncrementalHelper(dbFolderPath, readOnly: true))
            {
                // Each value falls back to "Unknown" when the store lacks it. The helper is opened
                // read-only and disposed before the PST file is opened.
                pstPath = helper.PstFilePath ?? "Unknown";
                userEmail = helper.UserEmail ?? "Unknown";
                logPath = helper.LogFilePath ?? "Unknown";

                success = helper.GetSuccessEntryCount();
                skipped = helper.GetSkippedCount();
                failed = helper.GetFailedEntryCount();
            }


            DateTime? createdDate = null;
            try
            {
                // The run folder's creation time serves as the run date; if it cannot be read,
                // Date stays null and the entry sorts last.
                var di = new DirectoryInfo(dbFolderPath);
                if (di.Exists)
                    createdDate = di.CreationTime;
            }
            catch { }

            var history = new HistoryInfo
            {
                PstFileName = Path.GetFileName(pstPath),
                PstFilePath = pstPath,
                UserEmail = userEmail,
                LogFilePath = logPath,
                DbFolderPath = dbFolderPath,
                SuccessCount = success,
                SkippedCount = skipped,
                FailedCount = failed,
                Date = createdDate
            };

            // Count total PST items
            try
            {
                // If pstPath is still "Unknown", or the file is missing or unreadable, opening
                // throws. The error is ignored and TotalItems is left unset.
                using var stream = new FileStream(history.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var PST = PersonalStorage.FromStream(stream);

                history.TotalItems = await GetTotalCount(PST.RootFolder);
            }
            catch
            {
                // Ignore errors
            }

            return history;
        }


        /// <summary>
        /// Calculates the total number of items in a folder and all its subfolders.
        /// Uses PST FolderInfo type to not load items.
        /// </summary>
        private async Task<int> GetTotalCount(FolderInfo folder)
        {
            // If folder is in ignored list and is not note folder
            if (IgnoredFolders.Contains(folder.DisplayName) && folder.ContainerClass != "IPF.Note"
                && !folder.DisplayName.Equals("Top of Personal Folders"))
                return 0;

            // A skipped folder returns 0 for its whole subtree. Otherwise the folder's own
            // ContentCount is added to the recursive totals of its subfolders. For example, an
            // Inbox holding 10 items with one subfolder holding 5 yields 15, while a Calendar
            // folder whose container class is not IPF.Note yields 0, along with everything below
            // it.
            int total = folder.ContentCount;

            // Recursively count subfolders
            foreach (var subFolder in folder.EnumerateFolders())
            {
                total += await GetTotalCount(subFolder);
            }
            return total;
        }

    }
}
