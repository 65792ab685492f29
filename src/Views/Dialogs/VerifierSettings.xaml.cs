/*
 * Edits the outgoing and incoming mail server settings used for checking addresses through a
 * VerifierSettingsViewModel that is given this window. On closing, it copies the view model's
 * current IMAP and SMTP settings into the window's public properties for the opener to read.
 */
using System.ComponentModel;
using Ultimate_Email_Manager.Services.VerifierFunctions;
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class VerifierSettings
    {
        public VerifierSettings()
        {
            InitializeComponent();
            DataContext = new VerifierSettingsViewModel(this); // Set the DataContext to the ViewModel
            Closing += Window_Closing; // Attach Closing event handler
        }

        // Property to hold the current server settings
        public ImapSettings CurrentImapSettings { get; set; }
        public SmtpSettings CurrentSmtpSettings { get; set; }

        /// <summary>
        /// Closing is raised however the window is shut, so the settings are copied on every exit.
        /// Both properties stay null until then, since only this handler assigns them in this
        /// class.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save the current state of the ImapSettings and SmtpSettings from the ViewModel
            if (DataContext is VerifierSettingsViewModel viewModel)
            {
                CurrentImapSettings = viewModel.CurrentImapSettings; // Save the current ImapSettings
                CurrentSmtpSettings = viewModel.CurrentSmtpSettings; // Save the current SmtpSettings
            }
        }
    }
}
