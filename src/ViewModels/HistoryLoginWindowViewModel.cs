/*
 * Holds the bindable state of a login form: email address, password, several busy and expansion
 * flags, a status message, and a save-credentials choice that starts checked and enabled.
 * ObservableProperty generates a change-notifying property for each field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrineRio.ViewModels
{
    partial class HistoryLoginWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string emailAddress;

        [ObservableProperty]
        private string password;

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
        private string loadingMessage = "";

        [ObservableProperty]
        private bool saveCredentialsEnabled = true;

    }
}
