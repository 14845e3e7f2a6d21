/*
 * Holds the contact-folder tree of a PST file and the contacts shown for it, with a search box
 * that narrows the displayed list. PopulateTree reads contact folders through the injected
 * IPSTDataService, appends the built tree, resets contacts and selection, then selects the first
 * child folder. FilteredContacts is one shared instance: ApplyFilter rebuilds it when FilterText
 * changes, and UpdateContacts appends to it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using PrineRio.Helpers;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Diagnostics.CodeAnalysis;
using PrineRio.Services;

namespace PrineRio.ViewModels
{
    public partial class ContactViewModel : ViewModelBase
    {
        private readonly IPSTDataService _pstDataService;

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<ContactInfo> Contacts { get; set; } = new ObservableCollection<ContactInfo>();
        public ObservableCollection<ContactInfo> FilteredContacts { get; } = new ObservableCollection<ContactInfo>();

        [ObservableProperty]
        private string _filterText;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private ContactInfo _selectedContact;

        public ContactViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            // Contacts is empty at construction, so the filter produces an empty list.
            ApplyFilter();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            // A null or empty path leaves the tree, contacts and selection untouched.
            if (!string.IsNullOrEmpty(pstFilePath))
            {
                var folderinfos = await _pstDataService.GetContactFoldersAsync(pstFilePath);
                TreeNode rootNode = await PSTHelper.PopulateTreeAsync(pstFilePath, folderinfos);
                 // The new root is appended, so earlier roots remain in Nodes.
                 Nodes.Add(rootNode);
                SelectedNode = null;
                Contacts.Clear();

                FilteredContacts.Clear();

                SelectedContact = null;
                OnPropertyChanged(nameof(FilteredContacts));

                // The first child folder becomes the default selection; a contact is picked only
                // if FilteredContacts holds any once that selection is set.
                if (rootNode.Nodes.Count > 0)
                {
                    SelectedNode = rootNode.Nodes[0];
                    if (FilteredContacts.Count > 0)
                    {
                        SelectedContact = FilteredContacts[0];
                    }
                }
            }
        }

        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // A contact passes if the text appears case-insensitively in its full name or in any
            // non-null phone, email or company field, and results are sorted by full name.
            var filteredItems = Contacts.
                Where(p => (p.FullName.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                            (p.MobilePhone != null && p.MobilePhone.Contains(FilterText, StringComparison.OrdinalIgnoreCase)) ||
                            (p.BusinessPhone != null && p.BusinessPhone.Contains(FilterText, StringComparison.OrdinalIgnoreCase)) ||
                            (p.HomePhone != null && p.HomePhone.Contains(FilterText, StringComparison.OrdinalIgnoreCase)) ||
                            (p.Email != null && p.Email.Contains(FilterText, StringComparison.OrdinalIgnoreCase)) ||
                            (p.Company != null && p.Company.Contains(FilterText, StringComparison.OrdinalIgnoreCase)))).
                OrderBy(p => p.FullName).
                ToList();

            FilteredContacts.Clear();
            foreach (var item in filteredItems)
            {
                FilteredContacts.Add(item);
            }
        }

        public void UpdateContacts()
        {
            // Every contact is appended after whatever FilteredContacts already holds, and
            // FilterText is not applied here.
            foreach (var contact in Contacts)
            {
                FilteredContacts.Add(contact);
            }
            if (FilteredContacts.Count > 0)
            {
                SelectedContact = FilteredContacts[0];
            }
            OnPropertyChanged(nameof(FilteredContacts));
        }
    }
}
