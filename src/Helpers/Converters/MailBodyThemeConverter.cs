/*
 * Produces the HTML shown for a bound MessageInfo: its HTML body when non-empty, otherwise the
 * plain body HTML-encoded inside a pre-wrap block. Under the dark theme variant the HTML is passed
 * to PSTHelper.ConvertToDarkTheme with three colours read from the theme's resources as #RRGGBB
 * strings. With no application or another variant it is returned unchanged. Anything that is not a
 * MessageInfo gives an empty string.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using PrineRio.Models;
using System;
using System.Globalization;
using System.Net;

namespace PrineRio.Helpers.Converters
{
    // The selected message's body as HTML, recoloured for the dark theme while it is active.
    public class MailBodyThemeConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not MessageInfo message)
            {
                return "";
            }

            // Encoding keeps <, > and & in plain text from being read as markup; a null Body gives
            // an empty pre block.
            var html = !string.IsNullOrEmpty(message.BodyHtml)
                ? message.BodyHtml
                : "<html><body><pre style=\"white-space: pre-wrap; font-family: inherit;\">" + WebUtility.HtmlEncode(message.Body ?? "") + "</pre></body></html>";

            var app = Application.Current;
            if (app == null || app.ActualThemeVariant != ThemeVariant.Dark)
            {
                return html;
            }

            return PSTHelper.ConvertToDarkTheme(html,
                ThemeColor(app, "SystemAltHighColor", Colors.Black),
                ThemeColor(app, "SystemBaseHighColor", Colors.White),
                ThemeColor(app, "SystemBaseLowColor", Colors.Gray));
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string ThemeColor(Application app, string key, Color fallback)
        {
            // The lookup uses the current variant; a missing key or a non-Color value uses the
            // fallback, and alpha is dropped, so Colors.White gives #FFFFFF.
            var color = app.TryGetResource(key, app.ActualThemeVariant, out var resource) && resource is Color c ? c : fallback;
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
