/*
 * Code-behind for the month grid. Tapping a day cell makes that day the view model's selection and
 * opens the side panel, and the close button shuts the panel again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrineRio.Models;
using PrineRio.ViewModels;

namespace PrineRio.Views
{
    public partial class CalendarMonthView : UserControl
    {
        public CalendarMonthView()
        {
            InitializeComponent();
        }

        private void Day_Tapped(object? sender, TappedEventArgs e)
        {
            if (sender is Control { DataContext: CalendarDay day } && DataContext is MonthViewModel viewModel)
            {
                // SelectedDay is set before the panel opens, so the panel shows the tapped day as
                // soon as it appears.
                viewModel.SelectedDay = day;
                viewModel.IsOffcanvasOpen = true;
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MonthViewModel viewModel)
            {
                viewModel.IsOffcanvasOpen = false;
            }
        }
    }
}
