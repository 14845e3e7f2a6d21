using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrineRio.ViewModels;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrineRio.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // On Linux the window swaps its custom chrome for the system title bar.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            UseNativeTitleBar();
        }
    }

    private void WebsiteTile_Clicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so the URL opens in the default browser; otherwise the
            // runtime tries to run the URL as an executable file.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.nordelix.example",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    private void UseNativeTitleBar()
    {
        // Checked to mimic the native title bar.
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.SystemChrome;

        // Set to -1 to ensure that the system chrome matches the preferred size.
        ExtendClientAreaTitleBarHeightHint = -1;

        // Unchecked to ensure the window background only covers the client area.
        ExtendClientAreaToDecorationsHint = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Pressing the border starts a window drag, so it serves as the move handle.
        BeginMoveDrag(e);
    }
}
