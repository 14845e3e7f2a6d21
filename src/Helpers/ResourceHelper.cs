/*
 * Opens embedded resources by building their manifest name, or opens Avalonia assets by URI.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.IO;
using System.Reflection;

namespace PrineRio.Helpers
{
    public static class ResourceHelper
    {
        public static Stream GetResourceStream(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Spaces become underscores and slashes become dots, so assembly "My App" with
            // "Assets/logo.png" gives "My_App.Assets.logo.png"; an unmatched name returns null.
            string fullResourceName = assembly.GetName().Name.Replace(" ", "_") + "." + resourcePath.Replace("/", ".");
            return assembly.GetManifestResourceStream(fullResourceName);
        }
        public static Stream GetAssetStream(string uri)
        {
            return AssetLoader.Open(new Uri(uri));
        }
    }
}
