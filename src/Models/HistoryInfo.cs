/*
 * Records one import run of a PST file along with its live counts. Refresh reads the success,
 * skipped and failed counts from the attached tracker. If no tracker is attached, it uses a
 * read-only one opened on DbFolderPath for that call only, and it resets the retry-failure count.
 * Work can be stopped through ProcessingCancellationToken. Property changes raised off the UI
 * thread are posted to it.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PrineRio.Models
{
    public partial class HistoryInfo : ObservableObject
    {
        public DateTime? Date { get; set; }
        public string PstFileName { get; set; }
        public string PstFilePath { get; set; }
        public string UserEmail { get; set; }
        public string LogFilePath { get; set; }
        public string DbFolderPath { get; set; }
        public int TotalItems { get; set; }

        [ObservableProperty]
        private int successCount;
        [ObservableProperty]
        private int skippedCount;
        [ObservableProperty]
        private int failedCount;
        [ObservableProperty]
        private int retryFailedCount;
        [ObservableProperty]
        private bool isFailedProcessing;

        /// <summary>
        /// When set, Refresh reads from this tracker and leaves it open. When null, Refresh opens
        /// its own tracker and disposes it afterwards.
        /// </summary>
        public IncrementalHelper tracker;
        public FailedImapMigrationHelper ImapMigrationHelper { get; set; }

        private CancellationTokenSource processingCts = new();
        /// <summary>
        /// Read this again after CancelProcessing: a token taken earlier stays cancelled, while new
        /// work gets the fresh source's token.
        /// </summary>
        public CancellationToken ProcessingCancellationToken => processingCts.Token;

        public async Task CancelProcessing()
        {
            await processingCts.CancelAsync();
            processingCts = new CancellationTokenSource();
        }

        public void Refresh()
        {
            var helper = tracker ?? new IncrementalHelper(DbFolderPath, readOnly: true);
            try
            {
                SuccessCount = helper.GetSuccessEntryCount();
                SkippedCount = helper.GetSkippedCount();
                FailedCount = helper.GetFailedEntryCount();
                RetryFailedCount = 0;
            }
            finally
            {
                // Disposes only a helper made inside this call, so an attached tracker stays
                // usable after Refresh.
                if (helper != tracker) helper.Dispose();
            }
        }

        // The retry changes its counts from worker threads; the view hears of them on the UI thread.
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess()) base.OnPropertyChanged(e);
            else Dispatcher.UIThread.Post(() => base.OnPropertyChanged(e));
        }
    }
}
