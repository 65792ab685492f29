/*
 * Edits a list of outgoing mail server settings on a copy of the caller's collection and exposes
 * the result through ModifiedSmtpSettings once the window closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels;
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class MailerSmtpServer
    {
        public MailerSmtpServer(ObservableCollection<SmtpSettingModel> existingSmtpSetting)
        {
            InitializeComponent();
            // Copying into a new collection means that adding or removing entries here leaves the
            // caller's collection unchanged. The view model is handed this same copy, and on
            // closing the property takes back whatever collection the view model then holds.
            ModifiedSmtpSettings = new ObservableCollection<SmtpSettingModel>(existingSmtpSetting);
            DataContext = new MailerSmtpServerViewModel(this, ModifiedSmtpSettings);
            Closing += Window_Closing; // Attach Closing event handler
        }

        // Property to hold the current server settings
        public ObservableCollection<SmtpSettingModel> ModifiedSmtpSettings { get; set; }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save the current state of the ServerSettings from the ViewModel
            if (DataContext is MailerSmtpServerViewModel viewModel)
                ModifiedSmtpSettings = viewModel.ModifiedSmtpSettings; // Save the updated collection to the public property
        }
    }
}
