/*
 * Collects an export destination, an email account and an IMAP server and port, then checks the
 * credentials against the server before handing a configured IMAP client to a progress dialog that
 * runs the export. Both the export path and the server lookup read the SelectedExportViewModel
 * held in DataContext and drive its IsLoading and LoadingMessage flags for the busy overlay. The
 * server lookup runs when the email box loses focus or the Find button is pressed, and it can also
 * fill in a stored password. A failed input check leaves the window open, while a finished export
 * closes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrineRio.Helpers;
using PrineRio.Services;
using PrineRio.ViewModels;
using PrineRio.Views;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static PrineRio.Views.MessageBox;

namespace PrineRio
{
    public partial class SelectedExportWindow : Window
    {
        /// <summary>
        /// Set to Ok only once the server accepts the credentials; otherwise it keeps its default
        /// value, which callers can read after the window closes.
        /// </summary>
        public Helpers.Enums.DialogResult Result {get; set;}
        public SelectedExportWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Pressing this border starts a window move, so the window can be dragged by that area.
        /// </summary>
        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Inputs are checked in order: destination, email, password, server, port. The first
        /// failing check shows a message and returns, leaving the window open for correction.
        /// </summary>
        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            if(DataContext is SelectedExportViewModel viewModel)
            {
                // Validate location first
                if (string.IsNullOrEmpty(viewModel.DestinationPath))
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please select a location to store logs.", "Message",false);
                    return;
                }
                if (string.IsNullOrWhiteSpace(textBoxEmail.Text))
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please enter a valid email address.", "Message", false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(textBoxPassword.Text))
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please enter the correct password.", "Message", false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(imapServer.Text))
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please enter a valid IMAP server address.", "Message", false);
                    return;
                }

                // The port must parse as an int, so "993" passes while "abc" or an empty box shows
                // the message.
                if (!int.TryParse(imapPort.Text, out var port) || string.IsNullOrWhiteSpace(imapPort.Text))
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please enter a valid port number", "Message", false);
                    return;
                }

               


                // Built before connecting so the IMAP client can be attached to it and passed on
                // to the progress dialog along with the PST path, messages and destination.
                ExportProgressViewModel progressViewModel =
                        new ExportProgressViewModel(viewModel.PstFilePath, viewModel.Messages, viewModel.DestinationPath);
                try
                {
                    viewModel.IsLoading = true;
                    viewModel.LoadingMessage = "Validating Credentials ...";
                    // The wait cursor is switched back to the arrow in the finally block on every
                    // exit from this try.
                    Cursor = new Cursor(StandardCursorType.Wait);

                    // The port text already parsed as an int above, so this conversion succeeds.
                    // Any exception from constructing the client falls to the outer catch with its
                    // connection error message.
                    progressViewModel.ImapClient = new Aspose.Email.Clients.Imap.ImapClient(
                        imapServer.Text,
                        Convert.ToInt32(imapPort.Text),
                        textBoxEmail.Text,
                        textBoxPassword.Text);

                    // Configure IMAP client settings
                    progressViewModel.ImapClient.SecurityOptions = Aspose.Email.Clients.SecurityOptions.Auto;
                    progressViewModel.ImapClient.Timeout = 100000000;
                    // Uses at most five connections, for example 8 cores gives 5 and 2 cores gives
                    // 2.
                    progressViewModel.ImapClient.ConnectionsQuantity = Math.Min(Environment.ProcessorCount, 5);
                    progressViewModel.ImapClient.UseMultiConnection = Aspose.Email.Clients.MultiConnectionMode.Auto;

                    try
                    {
                        // Validate IMAP Server
                        if (await Task.Run(() => progressViewModel.ImapClient.ValidateCredentials()))
                        {
                            // Credentials are stored only after the server accepts them and only
                            // when the user opted in.
                            if (viewModel.SaveCredentials)
                                CredentialHelper.SaveCredential(textBoxEmail.Text, textBoxPassword.Text);
                            Result = Helpers.Enums.DialogResult.Ok;
                        }
                        else
                        {
                            // Server validation failed - show error
                            viewModel.IsLoading = false;
                            // The client is disposed here because it never reaches the progress
                            // dialog on this path.
                            progressViewModel.ImapClient.Dispose();
                            await MessageBox.ShowAsync((Window)VisualRoot,
                            "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false);
                            // Returning inside the try still runs the outer finally, which resets
                            // the loading flag and cursor.
                            return; // Exit the method
                        }
                    }
                    catch (Exception)
                    {
                        viewModel.IsLoading = false;
                        progressViewModel.ImapClient.Dispose();
                        await MessageBox.ShowAsync((Window)VisualRoot,
                        "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false);
                        return; // Exit the method
                    }
                }
                catch (Exception)
                {
                    viewModel.IsLoading = false;
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Failed to initialize IMAP client. Please check your connection.", "Connection Error",
                        false);
                    // Don't proceed with export
                    return;
                }
                finally
                {
                    viewModel.IsLoading = false;
                    Cursor = new Cursor(StandardCursorType.Arrow);
                }

                // This point is reached only after a successful validation, since every failure
                // above returns.
                ProgressWindow progressWindow = new ProgressWindow()
                {
                    DataContext = progressViewModel
                };
                // The progress dialog is modal and is awaited until it closes; its Result then
                // picks which message to show.
                await progressWindow.ShowDialog(this);

                // Ok shows success and Error shows the cancelled message. Any other result shows
                // the text in progressWindow.Error.
                if (progressWindow.Result==Helpers.Enums.DialogResult.Ok)
                {
                    await MessageBox.ShowAsync((Window)VisualRoot,
                        "Your data has been exported successfully at the specified location inside the folder named 'NordeLix'.", "Success", false);
                }
                else if (progressWindow.Result == Helpers.Enums.DialogResult.Error)
                {
                    await MessageBox.ShowAsync((Window)VisualRoot, "Process cancelled by user.", "Message", false);
                }
                else
                {
                    await MessageBox.ShowAsync((Window)VisualRoot, progressWindow.Error, "Error", false);
                }

                progressViewModel = null;
                progressWindow = null;
            }
           // Reached after the export dialog closes, whatever its outcome, and also when
           // DataContext is not a SelectedExportViewModel.
           Close();
        }

        /// <summary>
        /// Leaving the email box triggers server lookup. Async void means exceptions not caught
        /// inside GetImapServer would surface on the UI thread.
        /// </summary>
        private async void TextBox_LostFocus(object? sender, RoutedEventArgs e)
        {
            await GetImapServer();   
        }

        private void GenerateAppPassword_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            try
            {
                
                // Opens the account settings page in the default browser through the shell. Any
                // failure to launch is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/imap-account-settings.php",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs only for a non-empty email that passes IsValidEmail. The busy flags are cleared at
        /// the end of the view-model branch on every path, including an empty email.
        /// </summary>
        private async Task GetImapServer()
        {
            if (DataContext is SelectedExportViewModel viewModel)
            {
                if (!string.IsNullOrEmpty(textBoxEmail.Text))
                {
                    if (IsValidEmail(textBoxEmail.Text))
                    {
                        try
                        {
                            string password = "";
                            if (!string.IsNullOrEmpty(textBoxEmail.Text))
                            {
                                // Looks up a stored credential for this email; when none exists,
                                // password stays empty.
                                var cred = CredentialHelper.GetCredential(textBoxEmail.Text);
                                if(cred is not null)
                                {
                                    password = cred.Value.Password;
                                }
                            }

                            // Fills the box from the store only when it is empty. If nothing was
                            // stored, an empty box stays empty.
                            if (string.IsNullOrEmpty(textBoxPassword.Text)) // a typed password is kept
                                textBoxPassword.Text = password;
                            viewModel.IsFinding = true;
                            viewModel.IsLoading = true;
                            viewModel.LoadingMessage = "Fetching Imap server address...";
                            var server = await ImapDiscovery.GetImapServerAsync(textBoxEmail.Text);
                            // A discovered address overwrites whatever is in the server box; a
                            // null or empty result asks for manual entry instead.
                            if (!string.IsNullOrEmpty(server))
                                imapServer.Text = server??"";
                            else
                                await MessageBox.ShowAsync((Window)VisualRoot,
                                    "Failed to get IMAP Server name. Please enter it mannually.", "Failed", false);
                        }
                        catch (Exception ex)
                        {
                            await MessageBox.ShowAsync((Window)VisualRoot,
                                "Failed to get IMAP Server name:"+ex.Message, "Failed", false);
                        }
                    }
                    else
                    {
                        await MessageBox.ShowAsync((Window)VisualRoot,
                            "Please enter a valid email address.", "Failed", false);
                    }
                    
                }
                viewModel.IsFinding = false;
                viewModel.IsLoading = false;
            }
        }
        private bool IsValidEmail(string email)
        {
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            return Regex.IsMatch(email, pattern);
        }

        private async void FindButton_Click(object? sender, RoutedEventArgs e)
        {
            // Runs the same lookup as leaving the email box, so the user can retry on demand.
            await GetImapServer();
        }
    }
}
