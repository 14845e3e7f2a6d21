using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrineRio.ViewModels
{
    public partial class AboutWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _productName = "NordeLix PST To IMAP Migration Tool";

        [ObservableProperty]
        private string _version = "1.3.0";

        [ObservableProperty]
        private string _copyright = "© 2025 NordeLix Software (P) LTD. All rights reserved";

        /// <summary>
        /// Evaluated on every read and never raises a change notification itself, so a binding only
        /// sees a new App.IsDemo value when it reads the property again.
        /// </summary>
        public string LicenseType => App.IsDemo ? "Demo Version" : "Licensed Version";

        public AboutWindowViewModel()
        {
        }

        // Opens URL in browser when tile is clicked
        [RelayCommand]
        public void WebsiteTileClicked(object sender)
        {
            // UseShellExecute = true lets the shell choose the default handler for the address;
            // any exception from Process.Start is caught and discarded, so a failed launch does
            // nothing visible.
            try
            {
                // Open the URL in the default browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.nordelix.com",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
            }
        }

        // Opens mail client with recipient when tile is clicked
        [RelayCommand]
        public void SalesTileClicked(object sender)
        {
            try
            {
                string recipient = "sales@nordelix.com";
                // The mailto scheme makes the shell open the default mail client with this
                // recipient filled in.
                string mailtoLink = $"mailto:{recipient}";

                // Open the mail client with the recipient
                Process.Start(new ProcessStartInfo
                {
                    FileName = mailtoLink,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
            }
        }

        // Opens mail client with recipient when tile is clicked
        [RelayCommand]
        public void SupportTileClicked(object sender)
        {
            try
            {
                string recipient = "support@nordelix.com";
                string mailtoLink = $"mailto:{recipient}";

                Process.Start(new ProcessStartInfo
                {
                    FileName = mailtoLink,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The generator exposes this as OpenLinkCommand; unlike the tile commands, the target
        /// comes from the command parameter, and a null parameter does nothing.
        /// </summary>
        [RelayCommand]
        private void OpenLink(string link)
        {
            if (link != null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = link,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
