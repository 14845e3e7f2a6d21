/*
 * Holds the state for exporting a chosen set of messages from a PST file: destination folder,
 * account fields, credential options and loading flags, each exposed through the toolkit's
 * generated observable properties. The messages arrive as pairs of a MAPI message and a string,
 * together with the source file path.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;

namespace PrineRio.ViewModels
{
    public partial class SelectedExportViewModel : ViewModelBase
    {
        [ObservableProperty]
        public string destinationPath;
        [ObservableProperty]
        private string emailAddress;
        [ObservableProperty]
        private string password;
        [ObservableProperty]
        private bool isLoading;
        [ObservableProperty]
        private bool isFinding;
        [ObservableProperty]
        private string loadingMessage;

        [ObservableProperty]
        private bool saveCredentials = true;
        [ObservableProperty]
        private bool saveCredentialsEnabled = true;

        public string PstFilePath;
        public List<(Aspose.Email.Mapi.MapiMessage, string)> Messages = new List<(Aspose.Email.Mapi.MapiMessage, string)>();
        public SelectedExportViewModel(string pstFilePath, List<(Aspose.Email.Mapi.MapiMessage, string)> messages)
        {
            PstFilePath = pstFilePath;
            // The caller's list is kept by reference and replaces the empty default.
            Messages = messages;
        }

        [RelayCommand]
        public async void DestinationPathFolder()
        {
            var folderDialog = new OpenFolderDialog();
            // A cancelled or empty choice leaves DestinationPath unchanged.
            var selectedFolder = await folderDialog.ShowAsync(new Window());
            if (!string.IsNullOrEmpty(selectedFolder))
            {
                DestinationPath = selectedFolder;
            }
        }
    }
}
