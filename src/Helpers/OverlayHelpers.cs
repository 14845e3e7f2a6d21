/*
 * Registers an Avalonia attached property that lets any control carry another Control as overlay
 * content, read and written through the static getter and setter.
 */
using Avalonia;
using Avalonia.Controls;

namespace PrineRio.Helpers;

public class OverlayHelper
{
    public static readonly AttachedProperty<Control>
        OverlayContentProperty =
            AvaloniaProperty.RegisterAttached<OverlayHelper, Control, Control>("OverlayContent", null);

    public static void SetOverlayContent(Control element, Control value)
    {
        element.SetValue(OverlayContentProperty, value);
    }

    public static Control GetOverlayContent(Control element)
    {
        return element.GetValue(OverlayContentProperty);
    }
}
