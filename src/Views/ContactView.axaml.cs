/*
 * Loads contacts for display. Selecting a tree node reads that folder from a PST file on disk into
 * the view model's contact list, sorted by full name. Selecting a list entry sets the view model's
 * selected contact. The buttons open the about and offline licence dialogs modally over the
 * hosting window, or open a guide page in the default browser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrineRio.ViewModels;
using Aspose.Email.Storage.Pst;
using PrineRio.Models;
using System;
using System.IO;
using System.Linq;

namespace PrineRio.Views
{
    public partial class ContactView : UserControl
    {
        public ContactView()
        {
            InitializeComponent();
        }

        private async void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // A dialog needs a Window owner. If the control's visual root is not a Window, the
            // cast yields null and no dialog is shown.
            var owner = this.VisualRoot as Window;
            if (owner != null)
            {
                var aboutWindow = new AboutWindow();
                await aboutWindow.ShowDialog(owner);
            }
        }

        private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = this.VisualRoot as Window;
            if (owner != null)
            {
                var offlineActivationWindow = new OfflineLicenseWindow();
                await offlineActivationWindow.ShowDialog(owner);
            }
        }

        private void SoftwareGuideButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute set to true makes the operating system open the address with its
                // default handler instead of running it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/pst-password-remover/how-it-works.php",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is ContactViewModel vm)
            {
                // Clearing first means that a node without an entry ID, or a failed read, leaves
                // the list empty rather than still showing the previous folder's contacts.
                vm.Contacts.Clear();
                vm.FilteredContacts.Clear();
                vm.SelectedContact = null;
                if (ContactsFolderTree.SelectedItem is TreeNode node && !string.IsNullOrEmpty(node.EntryIdString))
                {
                    try
                    {
                        // The stream and the reader are disposed at the end of the try block, so
                        // each message is converted while the file is still open. FileShare.Read
                        // lets other readers open the file at the same time.
                        using var stream = File.Open(node.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using var pstReader = PersonalStorage.FromStream(stream);
                        var folder = pstReader.GetFolderById(node.EntryIdString);
                        foreach (var msg in folder.EnumerateMapiMessages())
                        {
                            vm.Contacts.Add(ContactInfo.FromMapiMessage(msg));
                        }
                        // Sorting builds a new collection and assigns it to Contacts, replacing
                        // the old one. For example, contacts read as "Zoe", "Adam" end up as
                        // "Adam", "Zoe".
                        vm.Contacts = new System.Collections.ObjectModel.ObservableCollection<ContactInfo>(vm.Contacts.OrderBy(c => c.FullName));
                    }
                    catch (Exception ex)
                    {
                        await MessageBox.ShowAsync(VisualRoot as Window, ex.Message, "Error", false, "OK");
                    }
                }
                // This runs whenever the DataContext is a ContactViewModel, including after an
                // error or when the node has no entry ID.
                vm.UpdateContacts();
            }
        }

        private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is ContactViewModel vm)
            {
                try
                {
                    // A null selection, such as when the list is cleared, leaves SelectedContact
                    // unchanged here; the tree handler resets it itself.
                    if (ContactListView.SelectedItem is ContactInfo contact)
                    {
                        vm.SelectedContact = contact;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
