/*
 * Runs an Avalonia dialog that activates a trial or a typed serial online through the shared
 * licensing object lp. Each button handler disables both action buttons, shows a wait cursor,
 * awaits its activation method, then restores them. The activation methods run the blocking
 * licensing call via Task.Run, then react on the UI thread to its string result: "OK" reports
 * success, sets Result, closes and restarts; a result starting with "error|" opens
 * OfflineLicenseWindow with the same lp; anything else is shown as a failure.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrineRio.Helpers.Enums;
using PrineRio.ViewModels;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using TreeksLicensingLibrary2.EasyIntegration;

namespace PrineRio.Views
{
    public partial class OnlineLicenseWindow : Window
    {
        /// <summary>
        /// Set to DialogResult.Ok only on a successful activation, online or through the offline
        /// window, so the opener can check it after the dialog closes.
        /// </summary>
        public DialogResult Result { get; set; }
        /// <summary>
        /// The parameterless constructor keeps this fresh instance, while the other constructor
        /// replaces it with the caller's, so activation state is shared and later passed on to the
        /// offline window.
        /// </summary>
        TLLInterface lp = new TLLInterface();
        public OnlineLicenseWindow()
        {
            InitializeComponent();
        }

        public OnlineLicenseWindow(TLLInterface tlli)
        {
            InitializeComponent();
            lp = tlli;
        }

        /// <summary>
        /// Disabling both buttons during the await stops a second click from starting a parallel
        /// activation.
        /// </summary>
        async private void GetDemoButton_Click(object? sender, RoutedEventArgs e)
        {
            this.btnGetDemo.IsEnabled = false;
            this.btnActivate.IsEnabled = false;
            this.Cursor = new Cursor(StandardCursorType.Wait);

            await ActivateTrial();

            this.Cursor = new Cursor(StandardCursorType.Arrow); // Set to Arrow (normal cursor)

            this.btnGetDemo.IsEnabled = true;
            this.btnActivate.IsEnabled = true;
        }

        /// <summary>
        /// Opens the store page in the default browser through the shell; any exception from
        /// Process.Start is swallowed, so the dialog stays open.
        /// </summary>
        private void BuyNowButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor-store.example/upgrade.php",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the trial path, this shows a progress message in lblActivate, which the failure
        /// branch of ActivateSerial later resets.
        /// </summary>
        async private void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            this.btnGetDemo.IsEnabled = false;
            this.btnActivate.IsEnabled = false;

            this.lblActivate.Text = "Validating entered serial number...";
            this.Cursor = new Cursor(StandardCursorType.Wait);

            await ActivateSerial();

            this.Cursor = new Cursor(StandardCursorType.Arrow); // Set to Arrow (normal cursor)

            this.btnGetDemo.IsEnabled = true;
            this.btnActivate.IsEnabled = true;
        }

        async private Task ActivateTrial()
        {
            // Running the request on a thread-pool thread keeps the UI responsive; every branch
            // below depends on the exact returned text.
            string strRes = await Task.Run(() => lp.ActivateTrial(""));
            try
            {
                if (strRes == "OK")
                {
                    // Invoke returns the async lambda's Task, and awaiting it makes ActivateTrial
                    // wait until the message box is dismissed.
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        await MessageBox.ShowAsync(this,
                            "Your Trial License has been registered successfully. Now, you can use the software with limited functionality. Software will restart automatically!",
                            "Success",
                            showYesNoButtons: false,
                            okButtonText: "OK");

                        // Result is set before Close so the opener sees Ok.
                        Result = DialogResult.Ok;
                        this.Close();

                        System.Windows.Forms.Application.Restart();
                    });                    
                }
                else if (strRes.StartsWith("error|"))
                {
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // Only if the offline window reports Ok does this window close and
                        // restart.
                        OfflineLicenseWindow offlineLicense = new OfflineLicenseWindow(lp);
                        await offlineLicense.ShowDialog(this);
                        if (offlineLicense.Result == DialogResult.Ok)
                        {
                            Result = DialogResult.Ok;
                            this.Close();
                            System.Windows.Forms.Application.Restart();
                        }
                    });                    
                }
                else
                {
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        await MessageBox.ShowAsync(this,
                                        "We were unable to activate your license: " + strRes,
                                        "Failure",
                                        showYesNoButtons: false,
                                        okButtonText: "OK");
                    });
                }
            }
            catch (Exception)
            {
            }

        }
        async private Task ActivateHWID()
        {
        }
        async private Task ActivateSerial()
        {
            // The text is read on the UI thread before Task.Run, so the worker never touches
            // controls.
            string serialNumber = tbxSerialNumber.Text;
            string strRes = await Task.Run(() => lp.ActivateSerial(serialNumber, "", "", ""));

            if (strRes == "OK")
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this,
                        "Your license was successfully activated. Now, Software Will Restart Automatically!",
                        "Success",
                        showYesNoButtons: false,
                        okButtonText: "OK");

                    Result = DialogResult.Ok;

                    this.Close();

                    // Restart the application
                    System.Windows.Forms.Application.Restart();
                });
            }
            else if (strRes.StartsWith("error|"))
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    OfflineLicenseWindow offlineLicense = new OfflineLicenseWindow(lp);

                    await offlineLicense.ShowDialog(this);
                    // On this serial path, a successful offline activation closes the window
                    // without calling Restart.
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
                    await MessageBox.ShowAsync(this,
                                "We were unable to activate your license: " + strRes,
                                "Failure",
                                showYesNoButtons: false,
                                okButtonText: "OK");

                    // Resetting the label and clearing the serial lets the user retry.
                    lblActivate.Text = "Activate purchased license";
                    tbxSerialNumber.Text = "";
                });
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Lets the user move the window by dragging the border wired to this handler.
        /// </summary>
        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
    }
}
