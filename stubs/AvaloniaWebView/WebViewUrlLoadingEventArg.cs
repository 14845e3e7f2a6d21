// A small stand-in for the AvaloniaWebView library's navigation event arguments, written for this project.
namespace WebViewCore.Events
{
    public class WebViewUrlLoadingEventArg : EventArgs
    {
        public object RawArgs { get; set; }
        public bool Cancel { get; set; }
        public Uri Url { get; set; }
    }
}
