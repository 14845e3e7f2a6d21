/*
 * Keeps one random brush per lower-cased sender address. There are two separate tables, so each
 * theme has its own colours, and an address keeps the same colour for as long as the theme stays
 * the same.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using System.Collections.Generic;

namespace PrineRio.Helpers
{
    // Gives each sender address one colour, bright for the light theme and dark for the dark theme.
    public class EmailColorMapper
    {
        private readonly Dictionary<string, SolidColorBrush> _brightColors = new();
        private readonly Dictionary<string, SolidColorBrush> _darkColors = new();

        /// <summary>
        /// Read once, when the mapper is built, so a later theme change only takes effect if a
        /// caller sets this property. Any variant other than Light, including Default, uses the
        /// dark table.
        /// </summary>
        public ThemeVariant CurrentTheme { get; set; } = Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;

        public SolidColorBrush GetColorForEmail(string email)
        {
            var key = (email ?? "").ToLowerInvariant();
            var isLight = CurrentTheme == ThemeVariant.Light;
            var colors = isLight ? _brightColors : _darkColors;
            if (!colors.TryGetValue(key, out var brush))
            {
                brush = isLight ? ColorHelper.GetRandomBrightColor() : ColorHelper.GetRandomDarkColor();
                colors[key] = brush;
            }
            return brush;
        }
    }
}
