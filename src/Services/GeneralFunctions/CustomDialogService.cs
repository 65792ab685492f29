/*
 * Shows a message in the program's own message box. Worker threads call ShowMessage too, so the
 * box is always opened on the UI thread.
 */
using System.Windows;
using Ultimate_Email_Manager.Views.Dialogs;

namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class CustomDialogService
    {
        public static void ShowMessage(string message)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.Invoke(() =>
            {
                var messageBox = new CustomMessageBox();
                messageBox.Message.Text = message;
                messageBox.ShowDialog();
            });
        }
    }
}
