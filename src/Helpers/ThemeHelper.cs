using System.Text.RegularExpressions;

namespace PrineRio.Helpers
{
    using System;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;

    public static class ThemeHelper
    {
        static readonly HashSet<string> LightBackgroundColors = new HashSet<string>
    {
        "#ffffff", "#f1f1f1", "#f5f5f5", "#f8f8f8", "#fafafa", 
        "#e8e8e8", "#eeeeee", "#e5e5e5", "#f0f0f0", "#f9f9f9" // Light background colors
    };

        static readonly HashSet<string> DarkTextColors = new HashSet<string>
    {
        "#000000", "#333333", "#555555", "#666666", "#777777",
        "#222222", "#444444", "#111111", "#0a0a0a", "#292929" // Dark text colors
    };

        /// <summary>
        /// Wrapping runs first because it guarantees an &lt;html&gt; tag, and the head injection
        /// relies on that tag when no &lt;head&gt; exists. Only the listed six-digit hex values are
        /// remapped; other color notations stay as written.
        /// </summary>
        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor)
        {
            if (string.IsNullOrEmpty(html))
            {
                throw new ArgumentException("HTML content cannot be null or empty.", nameof(html));
            }

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor))
            {
                throw new ArgumentException("Background and foreground colors cannot be null or empty.");
            }

            // Ensure proper HTML structure
            html = WrapHtmlContent(html);

            // Replace known light backgrounds with the new theme background color
            foreach (var lightColor in LightBackgroundColors)
            {
                html = ReplaceColor(html, lightColor, backgroundColor, isBackground: true);
            }

            // Replace known dark text colors with the new theme foreground color
            foreach (var darkColor in DarkTextColors)
            {
                html = ReplaceColor(html, darkColor, foregroundColor, isBackground: false);
            }

            // Inject global background and foreground styles inside <head>
            html = InjectGlobalStyle(html, backgroundColor, foregroundColor);

            // Apply foreground color to links (< a>)
            html = ReplaceAnchorColors(html, foregroundColor);

            return html;
        }

        /// <summary>
        /// Example: "&lt;p&gt;x&lt;/p&gt;" becomes
        /// "&lt;html&gt;&lt;head&gt;&lt;/head&gt;&lt;body&gt;&lt;p&gt;x&lt;/p&gt;&lt;/body&gt;&lt;/html&gt;".
        /// Input that already has both tags is returned unchanged.
        /// </summary>
        private static string WrapHtmlContent(string html)
        {
            bool hasHtml = Regex.IsMatch(html, @"<html[^>]*>", RegexOptions.IgnoreCase);
            bool hasBody = Regex.IsMatch(html, @"<body[^>]*>", RegexOptions.IgnoreCase);

            // If neither <html> nor <body> is present, wrap everything in both
            if (!hasHtml && !hasBody)
            {
                return $"<html><head></head><body>{html}</body></html>";
            }

            // If <body> is present but <html> is missing, wrap it inside <html>
            if (!hasHtml && hasBody)
            {
                return $"<html><head></head>{html}</html>";
            }

            // If <html> exists but <body> is missing, wrap <body> inside <html>
            if (hasHtml && !hasBody)
            {
                // Inserts <body> after the opening <html> tag and after a following
                // <head>...</head> if there is one. The closing </body> then goes before </html>,
                // or is appended when </html> is absent.
                html = Regex.Replace(html, @"(<html[^>]*>\s*(?:<head>.*?</head>)?\s*)", "$1<body>", RegexOptions.IgnoreCase);
                return Regex.IsMatch(html, "</html>", RegexOptions.IgnoreCase) ? Regex.Replace(html, "</html>", "</body>$0", RegexOptions.IgnoreCase) : html + "</body>";
            }

            return html;
        }

        private static string ReplaceColor(string html, string oldColor, string newColor, bool isBackground)
        {
            // The lookbehind rejects a hyphen or word character before "color", so
            // "background-color" and "border-color" are never treated as text color. The
            // background pattern covers both the "background" shorthand and "background-color".
            string pattern = isBackground
                ? $@"(background(?:-color)?\s*:\s*)({oldColor})"
                : $@"((?<![\w-])color\s*:\s*)({oldColor})"; // not the color of background-color

            return Regex.Replace(
                html,
                pattern,
                m =>
                {
                    // Group 1 keeps the property and its spacing as written. With IgnoreCase,
                    // "background-color : #FFFFFF" becomes "background-color : " followed by the
                    // new color.
                    string prefix = m.Groups[1].Value; // Preserves "color:" or "background-color:"
                    string importantSuffix = m.Value.EndsWith("!important") ? " !important" : ""; // Keep "!important" if it existed
                    return prefix + newColor + importantSuffix; // Append correctly
                },
                RegexOptions.IgnoreCase
            );
        }

        /// <summary>
        /// The rule targets only body, div and p. Its !important lets it override inline
        /// declarations on those elements that lack !important.
        /// </summary>
        private static string InjectGlobalStyle(string html, string backgroundColor, string foregroundColor)
        {
            string globalStyle = $@"
            <style>
                body, div, p {{
                    background-color: {backgroundColor} !important;
                    color: {foregroundColor} !important;
                }}
            </style>";

            if (Regex.IsMatch(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase)) // not <header>
            {
                return Regex.Replace(html, @"(<head\b[^>]*>)", "$1" + globalStyle, RegexOptions.IgnoreCase);
            }
            else
            {
                return Regex.Replace(html, @"(<html[^>]*>)", "$1<head>" + globalStyle + "</head>", RegexOptions.IgnoreCase);
            }
        }
        /// <summary>
        /// Only tags with "&lt;a" followed by whitespace are touched, so a bare "&lt;a&gt;" keeps
        /// its color. An existing double-quoted style gets the color appended: style="x:1" becomes
        /// style="x:1; color: C !important;".
        /// </summary>
        private static string ReplaceAnchorColors(string html, string foregroundColor)
        {
            return Regex.Replace(
                html,
                @"<a\s+([^>]*)>",
                m =>
                {
                    string attributes = m.Groups[1].Value;

                    // Check if there's an existing style attribute
                    if (!Regex.IsMatch(attributes, @"(?<![\w-])style\s*=", RegexOptions.IgnoreCase))
                    {
                        // Add a new style attribute
                        attributes += $" style=\"color: {foregroundColor} !important;\"";
                    }
                    else
                    {
                        // Modify the existing style attribute
                        attributes = Regex.Replace(
                            attributes,
                            @"(style\s*=\s*""[^""]*)""",
                            $"$1; color: {foregroundColor} !important;\""
                        );
                    }

                    return $"<a {attributes}>";
                },
                RegexOptions.IgnoreCase
            );
        }
    }

}
