// A small stand-in for the AvaloniaWebView browser control, written for this project.
// It shows the plain text of the HTML it is given and runs no script.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WebViewCore.Events;

namespace AvaloniaWebView
{
    public class WebView : Decorator
    {
        public static readonly StyledProperty<string> HtmlContentProperty =
            AvaloniaProperty.Register<WebView, string>(nameof(HtmlContent));

        private readonly SelectableTextBlock _text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };

        public WebView()
        {
            Child = new ScrollViewer { Content = _text };
        }

        public string HtmlContent
        {
            get => GetValue(HtmlContentProperty);
            set => SetValue(HtmlContentProperty, value);
        }

#pragma warning disable CS0067 // the stand-in loads no pages, so it never raises it
        public event EventHandler<WebViewUrlLoadingEventArg> NavigationStarting;
#pragma warning restore CS0067

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult<string>(null);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == HtmlContentProperty)
                _text.Text = ToPlainText(HtmlContent);
        }

        private static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            var text = Regex.Replace(html, @"<(head|script|style|title)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<!--.*?-->", "", RegexOptions.Singleline);
            // The text inside <pre> keeps its white space and line breaks; the rest flows as HTML does.
            var parts = Regex.Split(text, @"(<pre\b[^>]*>.*?</pre\s*>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Regex.Split keeps the captured pre blocks at the odd indexes, so those lose their
            // tags but keep their white space, while the even parts are reflowed; the real control
            // renders the HTML instead.
            return string.Concat(parts.Select((part, i) => i % 2 == 1 ? Decode(part) : Flow(part))).Trim();
        }

        private static string Flow(string html)
        {
            var text = Regex.Replace(html, @"\s+", " ");
            text = Regex.Replace(text, @"<br\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?(p|div|tr|li|h[1-6]|table|ul|ol|blockquote)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Decode(text);
            text = Regex.Replace(text, @"[ \t]*\n[ \t]*", "\n");
            return Regex.Replace(text, @"\n{3,}", "\n\n");
        }

        private static string Decode(string html) => WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]*>", "")).Replace('\u00A0', ' ');
    }
}
