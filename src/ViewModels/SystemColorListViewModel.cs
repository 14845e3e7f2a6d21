/*
 * Builds a bindable list of named brushes for showing system colors. The constructor creates the
 * collection and starts an asynchronous load from ColorHelper. Because that load runs as async
 * void, the constructor returns before any entries appear. Each later Add raises a collection
 * change that bound views pick up. ColorInfo pairs a display name with the brush used to paint it.
 */
using Avalonia.Media;
using PrineRio.Helpers;
using System;
using System.Collections.ObjectModel;

namespace PrineRio.ViewModels
{
    public class SystemColorListViewModel : ViewModelBase
    {
        /// <summary>
        /// The setter raises no property change, so bindings would keep showing the old collection
        /// if it were replaced.
        /// </summary>
        public ObservableCollection<ColorInfo> Colors { get; set; }
        public SystemColorListViewModel()
        {
            // Created before AddColors runs, so its additions have a target.
            Colors = new ObservableCollection<ColorInfo>();
            AddColors();
        }

        void PopulateColors()
        {

            AddColor("SystemAccentColor (Light)", "SystemAccentColor");
            AddColor("SystemAltHighColor (Light)", "SystemAltHighColor");
            AddColor("SystemAltLowColor (Light)", "SystemAltLowColor");
            AddColor("SystemAltMediumColor (Light)", "SystemAltMediumColor");
            AddColor("SystemAltMediumHighColor (Light)", "SystemAltMediumHighColor");
            AddColor("SystemAltMediumLowColor (Light)", "SystemAltMediumLowColor");
            AddColor("SystemBaseHighColor (Light)", "SystemBaseHighColor");
            AddColor("SystemBaseLowColor (Light)", "SystemBaseLowColor");
            AddColor("SystemBaseMediumColor (Light)", "SystemBaseMediumColor");
            AddColor("SystemBaseMediumHighColor (Light)", "SystemBaseMediumHighColor");
            AddColor("SystemBaseMediumLowColor (Light)", "SystemBaseMediumLowColor");
            AddColor("SystemChromeAltLowColor (Light)", "SystemChromeAltLowColor");
            AddColor("SystemChromeBlackHighColor (Light)", "SystemChromeBlackHighColor");
            AddColor("SystemChromeBlackLowColor (Light)", "SystemChromeBlackLowColor");
            AddColor("SystemChromeBlackMediumLowColor (Light)", "SystemChromeBlackMediumLowColor");
            AddColor("SystemChromeBlackMediumColor (Light)", "SystemChromeBlackMediumColor");
            AddColor("SystemChromeDisabledHighColor (Light)", "SystemChromeDisabledHighColor");
            AddColor("SystemChromeDisabledLowColor (Light)", "SystemChromeDisabledLowColor");
            AddColor("SystemChromeHighColor (Light)", "SystemChromeHighColor");
            AddColor("SystemChromeLowColor (Light)", "SystemChromeLowColor");
            AddColor("SystemChromeMediumColor (Light)", "SystemChromeMediumColor");
            AddColor("SystemChromeMediumLowColor (Light)", "SystemChromeMediumLowColor");
            AddColor("SystemChromeWhiteColor (Light)", "SystemChromeWhiteColor");
            AddColor("SystemListLowColor (Light)", "SystemListLowColor");
            AddColor("SystemListMediumColor (Light)", "SystemListMediumColor");
            AddColor("SystemErrorTextColor (Light)", "SystemErrorTextColor");
            AddColor("SystemBackgroundColor (Light)", "SystemBackgroundColor");
            AddColor("SystemForegroundColor (Light)", "SystemForegroundColor");
            AddColor("SystemHighlightColor (Light)", "SystemHighlightColor");
            AddColor("SystemTextColor (Light)", "SystemTextColor");

        }

        void AddColor(string name, string resourceKey)
        {
            if (Avalonia.Application.Current.Styles.TryGetResource(resourceKey, Avalonia.Application.Current.ActualThemeVariant, out var colorResource))
            {
                if (colorResource != null)
                {
                    var brush = new SolidColorBrush((Avalonia.Media.Color)colorResource, 1);
                    Colors.Add(new ColorInfo { Name = resourceKey, Color = brush });
                }
                else
                {
                    Colors.Add(new ColorInfo { Name = resourceKey, Color = Brushes.Transparent });
                }
            }
        }
        /// <summary>
        /// As an async void method, exceptions thrown here are not returned to the constructor and
        /// instead surface on the synchronization context.
        /// </summary>
        async void AddColors()
        {

            // After this await, entries are added in the order in which the helper's collection
            // enumerates them.
            var systemColors = await ColorHelper.GetSystemColorsAsync();
            foreach (var color in systemColors)
            {
                // Each entry's Key becomes the display name and its Value the brush, one ColorInfo
                // per entry.
                Colors.Add(new ColorInfo { Name = color.Key, Color = color.Value });
            }
        }

    }

    /// <summary>
    /// Plain holder with no change notification, so editing Name or Color after it is added leaves
    /// bound views stale.
    /// </summary>
    public class ColorInfo
    {
        public string Name { get; set; }
        public IBrush Color { get; set; }
    }

}
