/*
 * Collects a new password typed twice. Reset stores it in Password and sets Result to Ok only when
 * both boxes match; otherwise it shows an error label and leaves the window open. The close button
 * sets Cancel, so callers should read Result before using Password.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrineRio.Helpers.Enums;

namespace PrineRio.Views;

public partial class ResetPasswordWindow : Window
{
    public DialogResult Result { get; set; }
    /// <summary>
    /// Only a successful reset assigns this, so it keeps its earlier value after a cancel.
    /// </summary>
    public string Password { get; set; }
    public ResetPasswordWindow()
    {
        this.InitializeComponent();
        this.Loaded += Window_Loaded;
    }
    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        this.tbxPassword.Focus();
    }
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        this.Close();
    }
    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Starts a window drag from the pointer press, so the window moves by this border.
        this.BeginMoveDrag(e);
    }
    private void ResetButton_Click(object? sender, RoutedEventArgs e)
    {
        // This compares the raw text of both boxes, so two empty boxes count as a match.
        if (this.tbxPassword.Text != this.tbxConfirmPassword.Text)
        {
            this.tbkConfirmError.IsVisible = true;
            return;
        }
        Password = this.tbxPassword.Text;
        Result = DialogResult.Ok;
        this.Close();
    }
    private void ClearButton_Click(object? sender, RoutedEventArgs e)
    {
        this.tbxPassword.Text = string.Empty;
        this.tbxConfirmPassword.Text = string.Empty;
        this.tbxPassword.Focus();
    }
}
