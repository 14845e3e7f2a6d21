/*
 * Produces random brushes for the UI and collects the active theme's brushes. The two random
 * generators draw RGB triples from one shared Random and keep redrawing until the luminance meets
 * a bound. GetRandomColor chooses between them from the application's current theme variant.
 * GetSystemColorsAsync reads the FluentTheme registered in the application styles and resolves
 * each of its string keys for the active variant, so it and GetRandomColor need
 * Application.Current to be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia;
using Avalonia.Themes.Fluent;
using Avalonia.Controls;

namespace PrineRio.Helpers
{
    public class ColorHelper
    {
        private static readonly Random random = new Random();

        public static SolidColorBrush GetRandomBrightColor()
        {
            byte red, green, blue;
            double luminance;

            do
            {
                red = (byte)random.Next(256);
                green = (byte)random.Next(256);
                blue = (byte)random.Next(256);
                // Perceived brightness in 0..1 from 0.299/0.587/0.114 channel weights; pure red
                // (255,0,0) gives 0.299 and is redrawn here, while mid-gray 128 gives about 0.502
                // and is accepted.
                luminance = (0.299 * red + 0.587 * green + 0.114 * blue) / 255;
            }
            while (luminance < 0.5);

            return new SolidColorBrush(Avalonia.Media.Color.FromRgb(red, green, blue));
        }

        public static SolidColorBrush GetRandomDarkColor()
        {
            byte red, green, blue;
            double luminance;

            do
            {
                red = (byte)random.Next(256);
                green = (byte)random.Next(256);
                blue = (byte)random.Next(256);
                luminance = (0.299 * red + 0.587 * green + 0.114 * blue) / 255;
            }
            while (luminance > 0.8);

            return new SolidColorBrush(Avalonia.Media.Color.FromRgb(red, green, blue));
        }

        public static SolidColorBrush GetRandomColor()
        {
            var color = GetRandomDarkColor();
            // A light theme gets a colour with luminance of at least 0.5; any other variant keeps
            // the candidate with luminance of at most 0.8.
            if (Application.Current!.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light)
                color = GetRandomBrightColor();
            return color;
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed task; it
        /// throws InvalidOperationException when no FluentTheme is among the styles.
        /// </summary>
        public static async Task<Dictionary<string, SolidColorBrush>> GetSystemColorsAsync()
        {
            var systemColors = new Dictionary<string, SolidColorBrush>();
            FluentTheme? fluentTheme = null;

            // Attempt to find the FluentTheme directly from the Application.Current.Styles
            foreach (var style in Application.Current!.Styles)
            {
                if (style is FluentTheme theme)
                {
                    fluentTheme = theme;
                    break;
                }
            }

            if (fluentTheme == null)
            {
                throw new InvalidOperationException("FluentTheme is not found in the application styles.");
            }

            foreach (var themeDictionary in fluentTheme.Resources.ThemeDictionaries.Values)
            {
                if (themeDictionary is IResourceDictionary dictionary)
                {
                    foreach (var key in dictionary)
                    {
                        // Keys are gathered from every variant dictionary but each is resolved for
                        // the current variant, so a key that appears in several dictionaries just
                        // rewrites the same entry.
                        if (key.Key is string keyString && fluentTheme.Resources.TryGetResource(keyString, Application.Current.ActualThemeVariant, out var brush) && brush is SolidColorBrush solidBrush) // the active theme's brush
                        {
                            systemColors[keyString] = solidBrush;
                        }
                    }
                }
            }

            return systemColors;
        }
    }
}
