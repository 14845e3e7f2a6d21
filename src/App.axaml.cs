/*
 * Starts the Avalonia application. It loads the XAML, and under a classic desktop lifetime it
 * builds the main window with a view model that gets a new PST data service and settings service.
 * That window is kept in the static TopLevel, and IsDemo and PstFiles are static state shared
 * through the class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PrineRio.Services;
using PrineRio.ViewModels;
using PrineRio.Views;
using System.Collections.ObjectModel;

namespace PrineRio
{
    public partial class App : Application
    {
        /// <summary>
        /// Starts as true, and MainWindow's constructor overwrites it with the result of the
        /// license check.
        /// </summary>
        public static bool IsDemo = true;

        public static TopLevel TopLevel { get; set; }

        public static ObservableCollection<string> PstFiles { get; set; } = new ObservableCollection<string>();

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel(new PSTDataService(), new SettingsService())
                };
                // TopLevel stays null until this runs, and under any non-desktop lifetime it is
                // never set.
                TopLevel = desktop.MainWindow;
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
