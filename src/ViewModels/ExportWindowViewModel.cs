/*
 * Backs the export options window. It holds the tree of nodes to export, the destination folder,
 * the incremental and date-filter choices, the mail credentials, and the loading and expansion
 * flags that the view binds to. A folder-picker command fills in the destination, and a recursive
 * check reports whether any node in the tree is selected.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrineRio.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PrineRio.ViewModels
{
    partial class ExportWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool isIncrementalChecked = true;
        /// <summary>
        /// The constructor replaces this empty initial collection with the caller's one.
        /// </summary>
        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<string> PstFiles { get; set; } = new ObservableCollection<string>();


        [ObservableProperty]
        private bool isChecked;
        [ObservableProperty]
        private bool isDateFilterChecked;
        [ObservableProperty]
        public string destinationPath;
        [ObservableProperty]
        private bool isDemo;
        [ObservableProperty]
        private string emailAddress;
        [ObservableProperty]
        private string password;
        [ObservableProperty]
        private string loadingMessage;
        [ObservableProperty]
        public bool isLoading;
        [ObservableProperty]
        public bool isFinding;
        [ObservableProperty]
        public bool isExpanded;
        [ObservableProperty]
        public bool isLoaderActive;
        [ObservableProperty]
        public bool saveCredentials = true;
        [ObservableProperty]
        private bool saveCredentialsEnabled = true;
        [ObservableProperty]
        private DateTimeOffset? startDate;
        [ObservableProperty]
        private DateTimeOffset? endDate;


        /// <summary>
        /// Keeps the caller's collection instance itself, so check-state changes made in this
        /// window show up wherever that collection is shared.
        /// </summary>
        public ExportWindowViewModel(ObservableCollection<TreeNode> nodes) 
        {
            Nodes = nodes;
        }

        /// <summary>
        /// The attribute generates a DestinationPathFolderCommand. The dialog is shown with a newly
        /// created Window as its owner, and a null or empty result, as when the dialog is
        /// cancelled, leaves DestinationPath unchanged.
        /// </summary>
        [RelayCommand]
        public async void DestinationPathFolder()
        {
            var dialog = new OpenFolderDialog();
            var result = await dialog.ShowAsync(new Window());
            if (!string.IsNullOrEmpty(result))
            {
                DestinationPath = result;
            }
        }

        /// <summary>
        /// Searches depth-first and stops at the first checked node at any level. An empty
        /// collection gives false, so a tree with no checked nodes returns false.
        /// </summary>
        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }
    }
}
