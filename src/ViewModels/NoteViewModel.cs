/*
 * Keeps a folder tree and a list of notes, plus FilteredNotes, a subject-filtered and sorted copy
 * that the view shows. PopulateTree asks the data service for note folders, builds a root node
 * with PSTHelper, appends it to Nodes and clears the lists and selections. It then selects the
 * first child folder. ApplyFilter rebuilds FilteredNotes from Notes on every FilterText change.
 * UpdateNotes instead appends Notes unfiltered and selects the first entry.
 */
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PrineRio.ViewModels
{
    public partial class NoteViewModel : ViewModelBase
    {
        private readonly IPSTDataService _pstDataService;

        [ObservableProperty]
        private string _filterText;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private NoteInfo _selectedNote;

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();

        public ObservableCollection<NoteInfo> Notes { get; set; } = new ObservableCollection<NoteInfo>();

        public ObservableCollection<NoteInfo> FilteredNotes { get; } = new ObservableCollection<NoteInfo>();

        public NoteViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            // FilterText must be non-null before ApplyFilter runs, since string.Contains throws on
            // a null argument. An empty filter matches every subject, and this assignment already
            // triggers OnFilterTextChanged once.
            FilterText = "";
            ApplyFilter();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            if (!string.IsNullOrEmpty(pstFilePath))
            {
                var folders = await _pstDataService.GetNoteFoldersAsync(pstFilePath);
                var rootNode = await PSTHelper.PopulateTreeAsync(pstFilePath, folders);
                // Nodes is appended to and never cleared here, so each call adds another root
                // node.
                Nodes.Add(rootNode);
                SelectedNode = null;
                Notes.Clear();
                FilteredNotes.Clear();
                SelectedNote = null;
                OnPropertyChanged(nameof(FilteredNotes));
                // Notes is checked only after SelectedNode is set, so a first note is selected
                // only if Notes holds entries at that point.
                if (rootNode.Nodes.Count > 0)
                {
                    SelectedNode = rootNode.Nodes[0];
                    if (Notes.Count > 0)
                    {
                        SelectedNote = Notes[0];
                    }
                }
            }
        }

        private void ApplyFilter()
        {
            // Case-insensitive substring match on Subject, then sorted by subject. For example,
            // the filter "mee" keeps "Team meet" and "Meeting" and orders them "Meeting", "Team
            // meet".
            var filteredNotes = Notes.Where(p => p.Subject.Contains(FilterText, System.StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Subject).ToList();
            FilteredNotes.Clear();
            foreach (var note in filteredNotes)
            {
                FilteredNotes.Add(note);
            }
        }

        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Adds every note in Notes to FilteredNotes without clearing it first or applying
        /// FilterText, then selects the first entry if there is one.
        /// </summary>
        public void UpdateNotes()
        {
            foreach (var note in Notes)
            {
                FilteredNotes.Add(note);
            }
            if (FilteredNotes.Count > 0)
            {
                SelectedNote = FilteredNotes[0];
            }

            OnPropertyChanged(nameof(FilteredNotes));
        }

    }
}
