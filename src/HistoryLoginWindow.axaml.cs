/*
 * Runs a login dialog that collects an email, password, IMAP host and port, then builds an
 * Aspose.Email ImapClient and checks the credentials against the server. When the window opens,
 * when the email box loses focus and when Find is clicked, GetImapServer looks up the host from
 * the email address and fills in any saved password. On success the validated client stays in
 * ImapClient, Result becomes Ok and the window closes, so a caller reads both once the dialog
 * ends. On a failure a message box is shown and the window stays open for another try.
 */
using Aspose.Email.Clients.Imap;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrineRio.Helpers;
using PrineRio.Helpers.Enums;
using PrineRio.ViewModels;
using PrineRio.Views;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PrineRio;

public partial class HistoryLoginWindow : Window
{
    /// <summary>
    /// Set only to DialogResult.Ok, and only after the credentials validate; every failure path
    /// leaves it untouched.
    /// </summary>
    public DialogResult Result { get; set; }
    /// <summary>
    /// After a failed validation this still refers to the disposed client, so only Result being Ok
    /// marks it as usable.
    /// </summary>
    public ImapClient ImapClient { get; set; }
    public HistoryLoginWindow()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Locks the email box to the given address, so lookup and login always use that account.
    /// </summary>
    public HistoryLoginWindow(string userEmail)
    {
        InitializeComponent();
        DataContext = new HistoryLoginWindowViewModel() { EmailAddress = userEmail };
        textBoxEmail.IsReadOnly = true;
        textBoxEmail.IsEnabled = false;
    }

    /// <summary>
    /// Runs the lookup at once, so an email passed to the constructor gets its host resolved
    /// without any user action.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e)
    {
        await GetImapServer();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    /// <summary>
    /// Opens the settings page in the default browser through the shell; if launching fails,
    /// nothing is shown.
    /// </summary>
    private void GenerateAppPassword_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://www.mailtool.example/imap-account-settings.php",
                UseShellExecute = true
            };

            Process.Start(psi);
        }
        catch (Exception)
        {

        }
    }
    private async void FindButton_Click(object? sender, RoutedEventArgs e)
    {
        await GetImapServer();
    }
    private async void TextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        await GetImapServer();
    }
    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no HistoryLoginWindowViewModel as DataContext, the click does nothing.
        var context = DataContext as HistoryLoginWindowViewModel;

        if (context != null)
        {
            context.IsLoading = true;

            this.Cursor = new Cursor(StandardCursorType.Wait);
            if (string.IsNullOrWhiteSpace(textBoxEmail.Text) ||
                string.IsNullOrWhiteSpace(textBoxPassword.Text) ||
                string.IsNullOrWhiteSpace(imapServer.Text) ||
                string.IsNullOrWhiteSpace(imapPort.Text))
            {
                await MessageBox.ShowAsync(VisualRoot as Window, "Please fill in all required fields", "Validation Error", false, "OK");
                context.IsLoading = false;
                this.Cursor = new Cursor(StandardCursorType.Arrow);
                return;
            }

            // Passing this check means the later Convert.ToInt32 receives parseable text, so it is
            // not the source of the outer catch.
            if (!int.TryParse(imapPort.Text, out int port))
            {
                await MessageBox.ShowAsync(VisualRoot as Window, "Please enter a valid port number", "Validation Error", false, "OK");
                context.IsLoading = false;
                this.Cursor = new Cursor(StandardCursorType.Arrow);
                return;
            }

            try
            {
                ImapClient = new ImapClient(imapServer.Text, Convert.ToInt32(imapPort.Text), textBoxEmail.Text, textBoxPassword.Text);

                ImapClient.SecurityOptions = Aspose.Email.Clients.SecurityOptions.Auto;
                ImapClient.Timeout = 100000000; 
                // Caps connections at five, for example 8 processors give 5 and 2 processors give
                // 2.
                ImapClient.ConnectionsQuantity = Math.Min(Environment.ProcessorCount, 5); 
                ImapClient.UseMultiConnection = Aspose.Email.Clients.MultiConnectionMode.Default;

                try
                {
                    context.LoadingMessage = "Validating credentials...";

                    // Validation runs on a worker thread so the UI thread stays free to show the
                    // loading message.
                    var credentialsValid = await Task.Run(() =>
                    {
                        return ImapClient.ValidateCredentials();
                    });

                    if (credentialsValid)
                    {
                        // Credentials are stored only after the server accepts them and only when
                        // the user opted in.
                        if (context.SaveCredentials)
                        {
                            CredentialHelper.SaveCredential(textBoxEmail.Text, textBoxPassword.Text);
                        }
                        Result = DialogResult.Ok;
                    }
                    else
                    {
                        context.IsLoading = false;
                        // The rejected client is released here, but the property keeps the
                        // reference.
                        ImapClient.Dispose();
                        await MessageBox.ShowAsync(VisualRoot as Window, "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false, "OK");
                        return;
                    }
                }
                catch (Exception)
                {
                    context.IsLoading = false;
                    ImapClient.Dispose();
                    await MessageBox.ShowAsync(VisualRoot as Window, "Please check your username / password. If it is Correct then check the settings that need to be enabled", "Message", false, "OK");
                    return;
                }
            }
            catch (Exception ex)
            {
                context.IsLoading = false;
                await MessageBox.ShowAsync(VisualRoot as Window, "Failed to initialize IMAP client. Please check your connection.", "Connection Error", false, "OK");
                return;
            }
            finally
            {
                // Runs on every exit from the try, including the returns in both catch blocks, so
                // the wait cursor is always cleared; the earlier validation returns clear it
                // themselves because they come before the try.
                context.IsLoading = false;
                this.Cursor = new Cursor(StandardCursorType.Arrow);
            }
            // Reached only when validation succeeded, since every failure path returns first.
            Close();
        }
    }
    /// <summary>
    /// A lookup fills the password box from the saved credential, then asks ImapDiscovery for the
    /// host of the email's domain and writes it into the server box.
    /// </summary>
    private async Task GetImapServer()
    {
        if (DataContext is HistoryLoginWindowViewModel viewModel)
        {
            if (!string.IsNullOrEmpty(textBoxEmail.Text))
            {
                if (IsValidEmail(textBoxEmail.Text))
                {
                    try
                    {
                        string pass = "";
                        // Always true here, because the outer check already rejected an empty
                        // address.
                        if (!string.IsNullOrEmpty(textBoxEmail.Text))
                        {
                            var savedCredential = CredentialHelper.GetCredential(textBoxEmail.Text);
                            if (savedCredential is not null)
                            {
                                pass = savedCredential.Value.Password;
                            }
                        }
                        if (string.IsNullOrEmpty(textBoxPassword.Text)) // a typed password is kept
                            textBoxPassword.Text = pass;
                        viewModel.IsFinding = true;
                        viewModel.IsLoading = true;
                        viewModel.LoadingMessage = "Fetching Imap server address...";
                        string? imapServerAddress = await ImapDiscovery.GetImapServerAsync(textBoxEmail.Text);
                        if (!string.IsNullOrEmpty(imapServerAddress))
                        {
                            imapServer.Text = imapServerAddress;
                        }
                        else
                        {
                            // Opening the expanded section lets the user type the host and port by
                            // hand when discovery finds nothing.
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
            // These flags are cleared on every path, including an empty email, which skips the
            // lookup and shows no message.
            viewModel.IsFinding = false;
            viewModel.IsLoading = false;
        }
    }
    private bool IsValidEmail(string email)
    {
        string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        return System.Text.RegularExpressions.Regex.IsMatch(email, pattern);
    }
}
