/*
 * Loads the view's markup, and opens the flyout attached to whichever control raised an event or
 * appointment press.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Controls.Presenters;

namespace PrineRio.Views;

public partial class CalendarWeekView : UserControl
{
    public CalendarWeekView()
    {
        this.InitializeComponent();
    }

    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The sender is checked because the flyout is attached to that pressed control, not to the
        // view.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Same behaviour as the event handler, kept separate for appointment elements.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }
}
