/*
 * Dialog for offline license activation. It shows this machine's hardware ID and sends the entered
 * key to offline activation on a worker thread. On the reply "OK" it reports success, sets Result
 * to Ok, closes and restarts the application. Any other reply is shown as the reason for failure.
 * The window is dragged by its border, and its close button leaves Result unset.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrineRio.Helpers.Enums;
using System.Threading.Tasks;
using TreeksLicensingLibrary2;
using TreeksLicensingLibrary2.EasyIntegration;

namespace PrineRio.Views
{
    public partial class OfflineLicenseWindow : Window
    {
        public OfflineLicenseWindow()
        {
            InitializeComponent();
            tbxHardwareId.Text = new HardwareID().ActualHardwareID;
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the hardware ID is already filled in, and
        /// then replaces the default licensing interface with the caller's.
        /// </summary>
        public OfflineLicenseWindow(TLLInterface tlli) : this()
        {
            lp = tlli;
        }

        public DialogResult Result { get; set; }

        private TLLInterface lp = new TLLInterface();

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a null or empty key is rejected here; any other text goes on to activation.
            if (string.IsNullOrEmpty(tbxLicenseKey.Text))
            {
                await MessageBox.ShowAsync(this, "Please enter a valid license key to activate the license.", "Message", false, "OK");
                tbxLicenseKey.Focus();
                return;
            }
            btnActivate.IsEnabled = false;
            this.Cursor = new Cursor(StandardCursorType.Wait);

            // The text is read into a local before the worker thread starts, because controls must
            // be read on the UI thread.
            var licenseKey = tbxLicenseKey.Text;
            var strRes = await Task.Run(() => lp.ActivateOffline(licenseKey));

            // The cursor and button are restored before any message appears, whatever the reply
            // was.
            this.Cursor = new Cursor(StandardCursorType.Arrow);
            btnActivate.IsEnabled = true;

            if (strRes == "OK")
            {
                await MessageBox.ShowAsync(this, "Your license was successfully activated. Now, Software Will Restart Automatically!", "Success", false, "OK");
                // Result is set before Close, so whoever awaited the dialog sees Ok.
                Result = DialogResult.Ok;
                this.Close();
                System.Windows.Forms.Application.Restart();
            }
            else
            {
                await MessageBox.ShowAsync(this, "We were unable to activate your license: " + strRes, "Failure", false, "OK");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
    }
}
