/*
 * Runs the license activation dialog. A serial number typed by the user goes to the licensing
 * interface on a background thread, and the returned string picks one of three outcomes: restart
 * on success, an offline license dialog, or an error message. Result tells the owner window how
 * the dialog ended.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrineRio.Helpers.Enums;
using PrineRio.ViewModels;
using System;
using System.Threading.Tasks;
using TreeksLicensingLibrary2.EasyIntegration;

namespace PrineRio.Views
{
    public partial class ActivateWindow : Window
    {
        public ActivateWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Field initializers run before this body, so the default interface instance is created
        /// first and then replaced with the caller's one.
        /// </summary>
        public ActivateWindow(TLLInterface tlli)
        {
            InitializeComponent();
            lp = tlli;
        }

        /// <summary>
        /// The owner reads this after the dialog closes. It is set to Ok on online success or when
        /// the offline dialog reports Ok; otherwise it keeps its default.
        /// </summary>
        public DialogResult Result { get; set; }

        private TLLInterface lp = new TLLInterface();

        /// <summary>
        /// Opens the upgrade page through the shell so the system browser handles it. Any launch
        /// failure is swallowed and the dialog stays open.
        /// </summary>
        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.nordelix.com/free-pst-viewer/upgrade.php",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {

            }
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if serial number is empty
            if (string.IsNullOrEmpty(tbxSerialNumber.Text))
            {
                await MessageBox.ShowAsync(this, "Please enter a valid serial number to activate the license.", "Message", false, "OK");
                tbxSerialNumber.Focus();
                return;
            }
            // Disable activate button & update status
            btnActivate.IsEnabled = false;
            lblActivate.Text = "Validating entered serial number...";
            this.Cursor = new Cursor(StandardCursorType.Wait);

            // Start process
            await ActivateSerial();
            this.Cursor = new Cursor(StandardCursorType.Arrow);
            btnActivate.IsEnabled = true;
        }
        /// <summary>
        /// The exact string "OK" means success, and a string starting with "error|" opens offline
        /// activation. Any other text is shown to the user and the field is cleared.
        /// </summary>
        private async Task ActivateSerial()
        {
            // The text is read here on the UI thread, because the control must not be touched
            // inside Task.Run.
            var serialNumber = tbxSerialNumber.Text;

            // The licensing call runs on the thread pool so the window keeps responding while it
            // works.
            var str = await Task.Run(() =>
            {
                return lp.ActivateSerial(serialNumber, "", "", "");
            });

            var strRes = str;
            if (strRes == "OK")
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this, "Your license was successfully activated. Now, Software Will Restart Automatically!", "Success", false, "OK");
                    Result = DialogResult.Ok;
                    this.Close();
                    System.Windows.Forms.Application.Restart();
                });
            }
            else if ((strRes.StartsWith("error|")))
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    // The offline dialog gets the same interface instance, so both dialogs share
                    // one licensing state.
                    var offlineLicense = new OfflineLicenseWindow(lp);
                    await offlineLicense.ShowDialog(this);
                    if (offlineLicense.Result == DialogResult.Ok)
                    {
                        Result = DialogResult.Ok;
                        this.Close();
                    }
                });
            }
            else
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this, "We were unable to activate your license: " + strRes, System.Windows.Forms.Application.ProductName, false, "OK");
                    lblActivate.Text = "Activate purchased license";
                    tbxSerialNumber.Text = "";

                });
            }
        }

        private void CloseButton_Click(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Lets the user move the borderless window by dragging this border.
            BeginMoveDrag(e);
        }
    }
}
