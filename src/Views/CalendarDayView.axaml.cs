/*
 * Code-behind for a calendar day view: pressing an appointment or event element opens the flyout
 * attached to that element.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace PrineRio.Views
{
    public partial class CalendarDayView : UserControl
    {
        public CalendarDayView()
        {
            // Loads the view's XAML-defined content.
            InitializeComponent();
        }

        private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Non-Control senders are ignored, since ShowAttachedFlyout needs the Control that
            // carries the attached flyout.
            if (sender is Control control)
            {
                FlyoutBase.ShowAttachedFlyout(control);
            }
        }

        private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Control control)
            {
                FlyoutBase.ShowAttachedFlyout(control);
            }
        }
    }
}
