/*
 * Code-behind of the notes view. Each change of folder-tree selection clears the view model's
 * Notes, FilteredNotes and SelectedNote. It then reads every message of the chosen PST folder into
 * Notes as a NoteInfo and finally calls UpdateNotes. Tree nodes without an entry id leave the
 * lists empty.
 */
using Avalonia.Controls;
using Aspose.Email.Storage.Pst;
using PrineRio.Models;
using PrineRio.ViewModels;
using System;
using System.IO;

namespace PrineRio.Views
{
    public partial class NoteView : UserControl
    {
        public NoteView()
        {
            InitializeComponent();
        }

        private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is NoteViewModel vm)
            {
                vm.Notes.Clear();
                vm.FilteredNotes.Clear();
                vm.SelectedNote = null;
                if (NotesFolderTree.SelectedItem is TreeNode node && !string.IsNullOrEmpty(node.EntryIdString))
                {
                    try
                    {
                        // The PST is opened read-only with shared reading, and the stream and
                        // reader are disposed when the try block ends. A failure at any point
                        // keeps the notes already added.
                        using var stream = File.Open(node.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using var pstReader = PersonalStorage.FromStream(stream);
                        var folder = pstReader.GetFolderById(node.EntryIdString);
                        foreach (var msg in folder.EnumerateMapiMessages())
                        {
                            vm.Notes.Add(NoteInfo.FromMapiMessage(msg));
                        }
                    }
                    catch (Exception ex)
                    {
                        // VisualRoot as Window is null when the view has no window; ShowAsync then
                        // shows the error without an owner. The await keeps the exception from
                        // escaping the async void handler.
                        await MessageBox.ShowAsync(VisualRoot as Window, ex.Message, "Error", false, "OK");
                    }
                }
                vm.UpdateNotes();
            }
        }
    }
}
