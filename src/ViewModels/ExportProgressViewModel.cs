/*
 * Holds the inputs and live progress state for one export run. There are two kinds of run. One
 * exports a tree of folder nodes and can use an incremental mode and a date range. The other
 * exports a given list of messages, each paired with its entry id, taken from a PST file path. The
 * observable fields give the UI bindable progress, status and cancellation state while the export
 * runs.
 */
using Aspose.Email.Clients.Imap;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using DnsClient.Protocol;
using PrineRio.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PrineRio.ViewModels
{
    public partial class ExportProgressViewModel : ViewModelBase
    {
        public bool IsIncremental { get; set; }
        public string PstFilePath;
        public ObservableCollection<TreeNode> Nodes;
        /// <summary>
        /// Starts as an empty list, so a tree-based run keeps a non-null but empty list, while the
        /// selected-message constructor swaps in the caller's list.
        /// </summary>
        public List<(MapiMessage msg, string entryId)> Messages = new();
        public bool IsSelectedExport { get; set; }
        public string DestinationPath { get; set; }
        public bool IsDateFilterChecked { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        
        /// <summary>
        /// Each attributed field below gets a generated property, such as ProgressValue, that
        /// raises change notifications for UI binding.
        /// </summary>
        [ObservableProperty]
        public string currentFolderName;
        [ObservableProperty]
        private string exportCompleted;
        [ObservableProperty]
        private long progressValue;
        [ObservableProperty]
        private long progressMaximum;
        [ObservableProperty]
        private bool isRunning;
        [ObservableProperty]
        private bool isCancelled;
        [ObservableProperty]
        public string logFilePath;
        public ImapClient ImapClient { get; set; }

        public ExportProgressViewModel(ObservableCollection<TreeNode> nodes,
                                      string destinationPath, 
                                      bool isIncremental,
                                      bool isDateFilter,
                                      DateTimeOffset? startDate,
                                      DateTimeOffset? endDate)
        {
            Nodes = nodes;
            DestinationPath = destinationPath;
            IsDateFilterChecked = isDateFilter;
            StartDate = startDate;
            EndDate = endDate;
            IsIncremental = isIncremental;
        }

        /// <summary>
        /// For this kind of run, Nodes, the date range and IsIncremental keep their defaults (null
        /// or false), and IsSelectedExport marks which inputs apply.
        /// </summary>
        public ExportProgressViewModel(string pstFilePath, List<(MapiMessage msg, string entryId)> messages, string destinationPath)
        {
            this.PstFilePath = pstFilePath;
            this.Messages = messages;
            this.DestinationPath = destinationPath;
            this.IsSelectedExport = true;
        }
    }
}
