/*
 * Shows an update notice whose view model gets the version, the link and this window.
 */
using System.Windows;
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class UpdateNotification
    {
        public UpdateNotification(string version, string url)
        {
            InitializeComponent();
            DataContext = new UpdateNotificationViewModel(version, url, this);
        }

        /// <summary>
        /// Always makes ShowDialog return true; DialogResult can only be set on a window opened
        /// with ShowDialog.
        /// </summary>
        public void UpdateNowOrLater()
        {
            DialogResult = true;
            Close();
        }
    }
}
