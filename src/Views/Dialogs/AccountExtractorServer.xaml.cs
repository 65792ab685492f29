/*
 * Opens an account server settings window driven by an AccountExtractorServerViewModel that is
 * given this window, and keeps that view model's list of account settings when the window closes
 * so the opener can still read it afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Ultimate_Email_Manager.Models.EmailExtractorModels.AccountModels;
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class AccountExtractorServer
    {
        public AccountExtractorServer()
        {
            InitializeComponent();
            DataContext = new AccountExtractorServerViewModel(this); // Set the DataContext to the ViewModel
            Closing += Window_Closing; // Attach Closing event handler
        }

        // Property to hold the current server settings
        public List<AccountModel> InMemoryServerSettingModels { get; set; }

        /// <summary>
        /// Only this handler assigns InMemoryServerSettingModels in this class, so the property is
        /// null until the window closes unless someone else sets it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save the current state of the ServerSettings from the ViewModel
            if (DataContext is AccountExtractorServerViewModel viewModel)
            {
                InMemoryServerSettingModels =
                    viewModel.InMemoryServerSettingModels; // Save the updated collection
            }
        }
    }
}
