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
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<br\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?(p|div|tr|li|h[1-6]|table|ul|ol|blockquote)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
            text = Regex.Replace(text, @"[ \t]*\n[ \t]*", "\n");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }
    }
}
