/*
 * Drives a task view for a PST file. PopulateTree asks the data service for task folders, has
 * PSTHelper build a tree from them and selects the first child folder. Tasks holds the loaded
 * items and FilteredTasks the visible ones. ApplyFilter rebuilds FilteredTasks from Tasks whenever
 * FilterText changes, while UpdateTasks copies Tasks across unfiltered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PrineRio.ViewModels
{
    public partial class TaskViewModel : ViewModelBase
    {
        private readonly IPSTDataService _pstDataService;

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<TaskInfo> Tasks { get; set; } = new ObservableCollection<TaskInfo>();
        public ObservableCollection<TaskInfo> FilteredTasks { get; } = new ObservableCollection<TaskInfo>();

        [ObservableProperty]
        private string _filterText;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private TaskInfo _selectedTask;
        public TaskViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            // Initialize FilterText or any other necessary properties
            FilterText = "";  // Default to empty string

            // Setting FilterText from null to an empty string has already run the filter through
            // OnFilterTextChanged, so this call runs it once more.
            ApplyFilter();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            // A null or empty path leaves the tree and the lists untouched.
            if (!string.IsNullOrEmpty(pstFilePath))
            {
                var folders = await _pstDataService.GetTaskFoldersAsync(pstFilePath);
                var rootNode = await PSTHelper.PopulateTreeAsync(pstFilePath, folders);
                // The new root is appended, so roots from earlier calls stay in Nodes.
                Nodes.Add(rootNode);
                SelectedNode = null;
                Tasks.Clear();
                FilteredTasks.Clear();
                OnPropertyChanged(nameof(FilteredTasks));
                SelectedTask = null;
                if (rootNode.Nodes.Count > 0)
                {
                    SelectedNode = rootNode.Nodes[0];
                    if (FilteredTasks.Count > 0)
                        SelectedTask = FilteredTasks[0];
                }

            }
        }
        // Apply filtering based on FilterText
        private void ApplyFilter()
        {
            // Matching ignores case, so the filter "rep" keeps "Quarterly Report" and "reply",
            // sorted in that order. An empty filter keeps every task, and a null Subject would
            // throw.
            var filteredTasks = Tasks
                .Where(p => p.Subject.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Subject)
                .ToList();  // Materialize the query to avoid cross-thread issues

            // Clear and update the FilteredTasks ObservableCollection
            FilteredTasks.Clear();
            foreach (var task in filteredTasks)
            {
                FilteredTasks.Add(task);
            }


        }
        public void UpdateTasks()
        {
            // Appends without clearing or filtering, so FilteredTasks then holds its previous
            // items plus all of Tasks in Tasks order.
            foreach (var task in Tasks)  // Directly loop over Tasks without async
            {
                FilteredTasks.Add(task);
            }

            if (FilteredTasks.Count > 0)
                SelectedTask = FilteredTasks[0];
            OnPropertyChanged(nameof(FilteredTasks));
        }
        // Trigger filter when FilterText changes
        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }
    }
}
