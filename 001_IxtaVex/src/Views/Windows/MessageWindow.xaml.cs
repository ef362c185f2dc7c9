/*
 * A window that shows one message and closes itself after a delay. ShowMessage opens it, waits
 * without blocking the caller, then closes it. The default wait is 3000 ms.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace IxtaVex.Views.Windows
{
    /// <summary>
    /// MessageWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and it returns to them at the first
        /// await.
        /// </summary>
        public static async void ShowMessage(string message, int displayDurationInMilliseconds=3000)
        {
            var messageWindow = new MessageWindow(message);
            messageWindow.Show();

            await Task.Delay(displayDurationInMilliseconds);

            messageWindow.Close();
        }
    }
}
