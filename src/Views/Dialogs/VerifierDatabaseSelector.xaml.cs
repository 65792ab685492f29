/*
 * Lets the user pick stored addresses for checking through a VerifierDatabaseSelectorViewModel
 * that is given this window, and copies its SelectedEmails into Emails when the window closes.
 */
using System.ComponentModel;
using System.Data;
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class VerifierDatabaseSelector
    {
        /// <summary>
        /// Empty until closing replaces it, and only this class can assign it, so read it after the
        /// window has closed.
        /// </summary>
        public DataTable Emails { get; private set; } = new();

        public VerifierDatabaseSelector()
        {
            InitializeComponent();
            DataContext = new VerifierDatabaseSelectorViewModel(this); // Set the DataContext to the ViewModel
            Closing += Window_Closing; // Attach Closing event handler
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save the selected emails when the window is closing
            if (DataContext is VerifierDatabaseSelectorViewModel viewModel) Emails = viewModel.SelectedEmails;
        }
    }
}
