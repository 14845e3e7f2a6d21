/*
 * Runs the export dialog. The migrate button checks the form fields and the view model's folder
 * selection, log path and date range in turn, stopping at the first failure with a message box.
 * When all checks pass, it builds an ExportProgressViewModel and attaches an IMAP client made from
 * the typed server, port and credentials. It validates those credentials on a worker thread, then
 * opens ProgressWindow as a modal dialog. GetImapServer runs from the find button and when the
 * email box loses focus; it fills in a saved password and a discovered IMAP server for the typed
 * address. Both paths share the view model's IsLoading flag to show a busy state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using PrineRio.Views;
using PrineRio.ViewModels;
using System.Net.NetworkInformation;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using PrineRio.Helpers.Enums;
using PrineRio.Helpers;
using System.Text.RegularExpressions;

namespace PrineRio;

public partial class ExportWindow : Window
{
    /// <summary>
    /// Set to DialogResult.Ok only after the credentials validate; nothing in this class assigns
    /// any other value.
    /// </summary>
    public DialogResult Result { get; set; }

    public ExportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks run in a fixed order, and each failure shows one message and returns, so the user
    /// sees only the first problem. Nothing happens if DataContext is not an ExportWindowViewModel.
    /// </summary>
    private async void MigrateButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportWindowViewModel viewModel)
            return;
        if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please select at least one folder to export from the folder tree.", "Message", false, "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(textBoxEmail.Text))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please enter a valid email address.", "Message", false, "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(textBoxPassword.Text))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please enter the correct password.", "Message", false, "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(imapServer.Text))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please enter a valid IMAP server address.", "Message", false, "OK");
            return;
        }
        // TryParse rejects text such as "99a". The client below is built from Convert.ToInt32 on
        // the same text, not from the parsed port variable.
        if (!int.TryParse(imapPort.Text, out int port) || string.IsNullOrWhiteSpace(imapPort.Text))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please enter a valid port number", "Message", false, "OK");
            return;
        }

        if (string.IsNullOrEmpty(viewModel.DestinationPath))
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Please select a location to store logs.", "Message", false, "OK");
            return;
        }

        // Dates are checked only when the filter is on; otherwise StartDate and EndDate pass to
        // the progress view model as they are.
        if (viewModel.IsDateFilterChecked)
        {
            if (viewModel.StartDate == null || viewModel.EndDate == null)
            {
                await MessageBox.ShowAsync(VisualRoot as Window, "Please select both start and end dates to apply date filter.", "Message", false, "OK");
                return;
            }
            if (viewModel.StartDate > viewModel.EndDate)
            {
                await MessageBox.ShowAsync(VisualRoot as Window, "Please select a valid date range to filter messages by date.", "Message", false, "OK");
                return;
            }
        }

        // The progress view model is created before the client exists; the client is attached to
        // it below, so ProgressWindow receives both through one object.
        var progressViewModel = new ExportProgressViewModel(viewModel.Nodes, viewModel.DestinationPath, viewModel.IsIncrementalChecked, viewModel.IsDateFilterChecked, viewModel.StartDate, viewModel.EndDate);

        try
        {
            viewModel.IsLoading = true;
            viewModel.LoadingMessage = "Validating credentials...";
            Cursor = new Cursor(StandardCursorType.Wait);
            // Convert.ToInt32 cannot throw here, because the same text already passed
            // int.TryParse.
            progressViewModel.ImapClient = new ImapClient(imapServer.Text, Convert.ToInt32(imapPort.Text), textBoxEmail.Text, textBoxPassword.Text);
            progressViewModel.ImapClient.SecurityOptions = SecurityOptions.Auto;
            progressViewModel.ImapClient.Timeout = 100000000;
            // On a four-core machine this gives 4, and on eight cores it is capped at 5.
            progressViewModel.ImapClient.ConnectionsQuantity = Math.Min(Environment.ProcessorCount, 5);
            progressViewModel.ImapClient.UseMultiConnection = MultiConnectionMode.Disabled;
            try
            {
                // ValidateCredentials waits on the network, so it runs through Task.Run to keep
                // the UI thread responsive while the loading overlay shows.
                if (await System.Threading.Tasks.Task.Run(() => progressViewModel.ImapClient.ValidateCredentials()))
                {
                    if (viewModel.SaveCredentials)
                    {
                        // Credentials are stored only when the save option is ticked and
                        // validation succeeded.
                        CredentialHelper.SaveCredential(textBoxEmail.Text, textBoxPassword.Text);
                    }
                    Result = DialogResult.Ok;
                }
                else
                {
                    viewModel.IsLoading = false;
                    progressViewModel.ImapClient.Dispose();
                    await MessageBox.ShowAsync(VisualRoot as Window, "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false, "OK");

                    return;
                }
            }
            catch (Exception)
            {
                // Any exception during validation is handled like rejected credentials: the client
                // is disposed and the same message is shown. The return still passes through the
                // outer finally.
                viewModel.IsLoading = false;
                progressViewModel.ImapClient.Dispose();
                await MessageBox.ShowAsync(VisualRoot as Window, "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false, "OK");
                return;
            }
        }
        catch (Exception)
        {
            // Reached when creating or configuring the client throws, before validation is
            // attempted.
            viewModel.IsLoading = false;
            await MessageBox.ShowAsync(VisualRoot as Window, "Failed to initialize IMAP client. Please check your connection.", "Connection Error", false, "OK");
            return;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the wait cursor is
            // always reset after a failed check.
            viewModel.IsLoading = false;
            Cursor = new Cursor(StandardCursorType.Arrow);
        }

        var progressWindow = new ProgressWindow
        {
            DataContext = progressViewModel
        };

        // ShowDialog suspends this handler until ProgressWindow closes; its Result and Error are
        // read afterwards.
        await progressWindow.ShowDialog(this);

        // Ok is reported as success and Error as a user cancellation; any other result shows the
        // window's Error text.
        if (progressWindow.Result == DialogResult.Ok)
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Your data has been migrated successfully to your preferred account, Please check log file for more details.", "Success", false, "OK");
        }
        else if (progressWindow.Result == DialogResult.Error)
        {
            await MessageBox.ShowAsync(VisualRoot as Window, "Process cancelled by user.", "Message", false, "OK");
        }
        else
        {
            await MessageBox.ShowAsync(VisualRoot as Window, progressWindow.Error, "Error", false, "OK");
        }
    }
    private async void FindButton_Click(object sender, RoutedEventArgs e)
    {
        await GetImapServer();
    }
    /// <summary>
    /// Leaving the email box triggers the same lookup as the find button, so a valid address fills
    /// in the server without a click.
    /// </summary>
    private async void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        await GetImapServer();
    }

    /// <summary>
    /// Does nothing unless DataContext is the view model. An empty email skips the lookup but still
    /// clears IsFinding and IsLoading at the end. An invalid address shows a message without
    /// touching the password or server boxes.
    /// </summary>
    private async Task GetImapServer()
    {
        if (DataContext is ExportWindowViewModel viewModel)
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
                            // A stored credential for this exact address supplies the password;
                            // without one, the password stays an empty string.
                            var savedCredential = Helpers.CredentialHelper.GetCredential(textBoxEmail.Text);
                            if (savedCredential != null)
                                password = savedCredential.Value.Password;
                        }

                        if (string.IsNullOrEmpty(textBoxPassword.Text)) // a typed password is kept
                            textBoxPassword.Text = password;
                        viewModel.IsFinding = true;
                        viewModel.IsLoading = true;
                        viewModel.LoadingMessage = "Fetching Imap server address...";
                        // If the result is empty or the lookup throws, IsExpanded is set so the
                        // user can enter the server by hand.
                        var server = await ImapDiscovery.GetImapServerAsync(textBoxEmail.Text);
                        if (!string.IsNullOrEmpty(server))
                        {
                            imapServer.Text = server;
                        }
                        else
                        {
                            viewModel.IsExpanded = true;
                            await MessageBox.ShowAsync(VisualRoot as Window, "Failed to get IMAP Server name. Please enter it mannually.", "Failed", false, "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        viewModel.IsExpanded = true;
                        await MessageBox.ShowAsync(VisualRoot as Window, "Failed to get IMAP Server name:" + ex.Message, "Failed", false, "OK");
                    }
                }
                else
                {
                    await MessageBox.ShowAsync(VisualRoot as Window, "Please enter a valid email address.", "Failed", false, "OK");
                }
            }


            // Cleared after both the success path and the caught failures, so the busy state does
            // not linger.
            viewModel.IsFinding = false;
            viewModel.IsLoading = false;
        }
    }
    private bool IsValidEmail(string email)
    {
        string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        return Regex.IsMatch(email, pattern);
    }

    private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Hands the pointer press to the system drag, so the window can be moved by pressing on
        // this border.
        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the page in the default browser by shell execution; any failure to launch is caught
    /// and ignored.
    /// </summary>
    private void GenerateAppPassword_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            var url = "https://www.vendor.example/imap-account-settings.php";
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
