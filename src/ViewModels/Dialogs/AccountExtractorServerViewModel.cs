/*
 * Backs a dialog that collects mailbox accounts for extraction as an editable grid of AccountModel
 * rows. The constructor wires the three commands and seeds the grid with one sample IMAP row, so
 * the grid never opens empty. Rows are edited in ServerSettingModels while the window is open.
 * Only Save copies them into InMemoryServerSettingModels, which a caller reads after the window
 * closes. Cancel closes without touching that list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Models.EmailExtractorModels.AccountModels;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    internal partial class AccountExtractorServerViewModel : ObservableObject
    {
        private readonly Window window;

        [ObservableProperty]
        private ObservableCollection<AccountModel> serverSettingModels;

        /// <summary>
        /// Stays an empty list unless Save runs or a caller assigns it, so after a cancelled dialog
        /// it holds no rows.
        /// </summary>
        public List<AccountModel> InMemoryServerSettingModels { get; set; } = new();

        public AccountExtractorServerViewModel(Window window)
        {
            this.window = window;
            // Must be created before InitializeDefaultRow runs, because AddNewRow appends to this
            // collection.
            ServerSettingModels = [];
            SaveButtonCommand = new RelayCommand(SaveButtonFunction);
            CancelButtonCommand = new RelayCommand(CancelButtonFunction);
            AddNewRowCommand = new RelayCommand(AddNewRowFunction);
            InitializeDefaultRow();
        }

        public ICommand SaveButtonCommand { get; }
        public ICommand CancelButtonCommand { get; }
        public ICommand AddNewRowCommand { get; }

        private void InitializeDefaultRow()
        {
            AddNewRow(1,
                "host.sample.org",
                993,
                "tester@sample.org",
                "SamplePassword",
                true);
        }

        private void CancelButtonFunction()
        {
            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void SaveButtonFunction()
        {
            try
            {
                // The spread builds a new list, so rows added or removed in the grid later do not
                // change it; the AccountModel objects themselves are the same instances the grid
                // edited.
                InMemoryServerSettingModels = [.. ServerSettingModels];
                window.DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void AddNewRowFunction()
        {
            try
            {
                // A blank row keeps server type 1 and SSL/TLS on, and leaves port 0 and empty
                // credentials for the user to fill in.
                AddNewRow(1, string.Empty, 0, string.Empty, string.Empty, true);
                MessageBox.Show("Row added successfully.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts server and port into the IMAP fields of the new AccountModel, and the bound grid
        /// shows the row at once through the observable collection.
        /// </summary>
        public void AddNewRow(int serverType, string server, int port, string username, string password, bool isSslTls)
        {
            var newServerSettingModel = new AccountModel() { ServerType = serverType,
                                                             ImapServer = server,
                                                             ImapPort = port,
                                                             UserName = username,
                                                             Password = password,
                                                             IsSslTls = isSslTls };
            ServerSettingModels.Add(newServerSettingModel);
        }
    }
}
