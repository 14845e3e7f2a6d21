/*
 * Shows the reset-password dialog modally over a plain owner window and presses Reset by raising
 * its Click event. Mismatched fields keep the dialog open with an error and no password; matching
 * fields close it with Ok and the password.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using PrineRio.Helpers.Enums;
using PrineRio.Views;
using Xunit;
using static PrineRio.Tests.Jobs.Program;

namespace PrineRio.Tests.Jobs;

// The reset-password dialog.
public class DialogTests
{
    [AvaloniaFact]
    public async Task Job20_ResetPassword_ReturnsThePasswordOnlyWhenBothFieldsMatch()
    {
        var owner = new Window();
        owner.Show();
        var dialog = new ResetPasswordWindow();
        // The task completes when the dialog closes, so awaiting it at the end proves the second
        // Reset closed it.
        var closed = dialog.ShowDialog(owner);
        void Reset() => dialog.FindControl<Button>("btnReset").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        dialog.FindControl<TextBox>("tbxPassword").Text = "s3cret";
        // "s3cre" is one letter short of the password, so the fields differ.
        dialog.FindControl<TextBox>("tbxConfirmPassword").Text = "s3cre";
        Reset();
        Assert.Contains("Password does'nt match.", Texts(dialog));
        Assert.True(dialog.IsVisible);
        Assert.Null(dialog.Password);

        dialog.FindControl<TextBox>("tbxConfirmPassword").Text = "s3cret";
        Reset();
        await closed;
        Assert.Equal(DialogResult.Ok, dialog.Result);
        Assert.Equal("s3cret", dialog.Password);
    }
}
