/*
 * Modal message window: ShowAsync fills in the text, title and button labels, shows the window and
 * waits for it to close. It returns Ok only when the OK button closed it. Closing in any other
 * way, with Cancel or the window frame, keeps the default Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace PrineRio.Views
{
    public partial class MessageBox : Window
    {
        public enum MessageBoxResult
        {
            Ok,
            Cancel
        }

        private MessageBoxResult _result = MessageBoxResult.Cancel;

        public MessageBox()
        {
            InitializeComponent();
        }

        public static async Task<MessageBoxResult> ShowAsync(Window owner, string message, string title, bool showYesNoButtons, string okButtonText = "OK")
        {
            var messageBox = new MessageBox { Title = title };
            messageBox.tbkMessage.Text = message;
            messageBox.btnOk.Content = okButtonText;
            // The Cancel button appears only for yes/no prompts; otherwise OK is the only button.
            messageBox.btnCancel.IsVisible = showYesNoButtons;

            if (owner is { IsVisible: true }) // an owner that has closed is no owner
            {
                await messageBox.ShowDialog(owner);
            }
            else
            {
                // A null or hidden owner gets a modeless window instead. The Closed event
                // completes this task, so the call still waits until the window is closed.
                var closed = new TaskCompletionSource();
                messageBox.Closed += (_, _) => closed.TrySetResult();
                messageBox.Show();
                await closed.Task;
            }
            return messageBox._result;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Ok;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
