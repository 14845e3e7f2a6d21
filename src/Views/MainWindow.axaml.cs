/*
 * Main window that checks the license while it is being constructed and copies the result to
 * App.IsDemo. Once the window is shown, it passes the result to the view model and, in demo mode,
 * opens the online license dialog modally.
 */
using Avalonia.Controls;
using PrineRio.Helpers;
using PrineRio.ViewModels;
using TreeksLicensingLibrary2.EasyIntegration;

namespace PrineRio.Views
{
    public partial class MainWindow : Window
    {
        public TLLInterface tlli = new TLLInterface();
        public bool IsDemo = true;
        public bool Exit;

        public MainWindow()
        {
            InitializeComponent();

            IsDemo = !tlli.IsLicensed(TLLIntegrationHelper.InitChunk);
            App.IsDemo = IsDemo;

            // Done on Opened because App sets DataContext through an object initializer, which
            // runs after this constructor, so the view model is not there yet.
            Opened += async (_, _) =>
            {
                if (DataContext is MainWindowViewModel viewModel)
                {
                    viewModel.IsDemo = IsDemo;
                }
                if (IsDemo)
                {
                    await new OnlineLicenseWindow(tlli).ShowDialog(this);
                }
            };
        }
    }
}
