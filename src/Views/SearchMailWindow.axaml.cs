/*
 * Code-behind of the borderless search window. Pressing the border drags the window. Search runs
 * the view model's search only when some folder node is checked, otherwise it shows a message.
 * Export opens SelectedExportWindow as a dialog for the checked results. Both handlers do nothing
 * unless DataContext is a SearchMailViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrineRio.ViewModels;
using System.Linq;

namespace PrineRio.Views;

public partial class SearchMailWindow : Window
{
    public SearchMailWindow()
    {
        InitializeComponent();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SearchMailViewModel viewModel)
        {
            if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
            {
                await MessageBox.ShowAsync(this, "Please select the folders to search in!", "Message", false, "OK");
                return;
            }
            await viewModel.SearchCommand();
        }
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SearchMailViewModel viewModel)
        {
            // Each checked result is passed on as its message paired with its entry id.
            var messages = viewModel.FilteredMessages.Where(m => m.IsChecked).Select(m => (m.Message, m.EntryId)).ToList();
            if (messages.Count == 0)
            {
                await MessageBox.ShowAsync(this, "Please select the messages to export!", "Message", false, "OK");
                return;
            }
            // The PST path is taken from the first node in Nodes that IsNodeChecked accepts,
            // falling back to the first node.
            var pstFilePath = (viewModel.Nodes.FirstOrDefault(viewModel.IsNodeChecked) ?? viewModel.Nodes[0]).File;
            var selectedExportWindow = new SelectedExportWindow { DataContext = new SelectedExportViewModel(pstFilePath, messages) };
            await selectedExportWindow.ShowDialog(this);
        }
    }
}
