/*
 * Backs a dialog that picks contacts from the local database using a From/To row range, a maximum
 * count and a list of text rules. Each rule combines a column, a match type and a do or do-not
 * choice. On opening, it loads column names from the table schema and preselects the whole table.
 * Select checks the numbers and hands range, count and rules to SelectFromDatabase. It closes with
 * DialogResult true only when at least one row came back, and the caller then reads
 * SelectedEmails. Cancel closes with false and leaves SelectedEmails as an empty table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Ultimate_Email_Manager.Models.ExporterModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    public partial class MailerDatabaseSelectorViewModel : ObservableObject
    {
        private readonly Window window;

        [ObservableProperty]
        private int amountToSelect;

        [ObservableProperty]
        private ObservableCollection<SearchModel> genericSearches = [];

        [ObservableProperty]
        private int selectFromText;

        [ObservableProperty]
        private int selectToText;
        /// <summary>
        /// Replaced by the result of every Select attempt, so after an empty result it holds an
        /// empty table while the dialog stays open.
        /// </summary>
        public DataTable SelectedEmails { get; private set; } = new();

        public MailerDatabaseSelectorViewModel(Window window)
        {
            SelectCommand = new RelayCommand(OnSelect);
            CancelCommand = new RelayCommand(OnCancel);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);
            this.window = window;
            LoadInitialContent();
        }

        public ICommand SelectCommand { get; }
        public ICommand CancelCommand { get; }
        public IRelayCommand AddMoreRowCommand { get; }

        public List<string> ActionTypes { get; private set; }
        public List<string> ColumnNames { get; private set; }
        public List<string> DoOrDoNots { get; private set; }

        private void LoadInitialContent()
        {
            // Starts with one blank rule so the rule grid has an editable row.
            GenericSearches =
            [
                new SearchModel()
            ];

            ColumnNames = ManageDatabase.GetTableSchemaToList(true);
            ActionTypes =
            [
                "Start With",
                "End With",
                "Contain"
            ];

            DoOrDoNots =
            [
                "Do",
                "Do not"
            ];
            // The defaults cover the whole table: with 500 rows, From is 1, To is 500 and the
            // amount is 500.
            SelectFromText = 1;
            SelectToText = ManageDatabase.GetRowCountOfTable();
            AmountToSelect = ManageDatabase.GetRowCountOfTable();
        }

        public void AddMoreRow()
        {
            GenericSearches.Add(new SearchModel());
        }

        private void OnSelect()
        {
            // Zero or negative bounds count as missing; whether From is below To, or To is within
            // the row count, is not checked here.
            if (SelectFromText <= 0 || SelectToText <= 0)
            {
                _ = MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (AmountToSelect <= 0)
            {
                _ = MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The rules are passed as the live collection, including any blank rows the user added
            // but left empty.
            var selectFromDatabase = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);
            SelectedEmails = selectFromDatabase.SelectData(GenericSearches);

            // An empty result keeps the dialog open so the user can widen the range or loosen the
            // rules.
            if (SelectedEmails.Rows.Count == 0)
            {
                _ = MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            window.DialogResult = true;
            window.Close();
        }

        private void OnCancel()
        {
            window.DialogResult = false;
            window.Close();
        }
    }
}
