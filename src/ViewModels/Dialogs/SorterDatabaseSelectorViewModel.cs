/*
 * Lets the user pick stored addresses for sorting. The constructor wires three commands and fills
 * the choice lists, one blank filter row and the range defaults. Select checks the range and
 * amount, passes the filter rows, range, amount and sorted-email flag to one SelectFromDatabase
 * call, and closes the window only when rows come back. The caller reads the outcome from the
 * window's DialogResult; when it is true, SelectedEmails holds at least one row.
 */
using Ultimate_Email_Manager.Models.ExporterModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    /// <summary>
    /// The view model for the sorter database selector dialog.
    /// </summary>
    /// <seealso cref="CommunityToolkit.Mvvm.ComponentModel.ObservableObject" />
    public partial class SorterDatabaseSelectorViewModel : ObservableObject
    {
        /// <summary>
        /// Gets the selected emails.
        /// </summary>
        /// <value>
        /// The selected emails.
        /// </value>
        public DataTable SelectedEmails { get; private set; } = new();

        /// <summary>
        /// The amount to select
        /// </summary>
        [ObservableProperty]
        private int amountToSelect;

        /// <summary>
        /// The generic searches
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SearchModel> genericSearches = new();

        /// <summary>
        /// The select from text
        /// </summary>
        [ObservableProperty]
        private int selectFromText;

        /// <summary>
        /// The select sorted email
        /// </summary>
        [ObservableProperty]
        private bool selectSortedEmail;

        /// <summary>
        /// The select to text
        /// </summary>
        [ObservableProperty]
        private int selectToText;

        /// <summary>
        /// The window
        /// </summary>
        private readonly Window window;

        /// <summary>
        /// Initializes a new instance of the <see cref="SorterDatabaseSelectorViewModel"/> class.
        /// </summary>
        /// <param name="window">The window.</param>
        public SorterDatabaseSelectorViewModel(Window window)
        {
            SelectCommand = new RelayCommand(OnSelect);
            CancelCommand = new RelayCommand(OnCancel);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);
            this.window = window;
            // Commands are created first so they are never null when bound. ActionTypes,
            // ColumnNames and DoOrDoNots raise no change notification, so LoadInitialContent fills
            // them here in the constructor and nothing changes them later.
            LoadInitialContent();
        }

        /// <summary>
        /// Gets the action types.
        /// </summary>
        public List<string> ActionTypes { get; private set; }
        /// <summary>
        /// Gets the column names.
        /// </summary>
        public List<string> ColumnNames { get; private set; }

        /// <summary>
        /// Gets the do or do nots.
        /// </summary>
        public List<string> DoOrDoNots { get; private set; }

        /// <summary>
        /// Gets the add more row command.
        /// </summary>
        /// <value>
        /// The add more row command.
        /// </value>
        public IRelayCommand AddMoreRowCommand { get; }
        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>
        /// The cancel command.
        /// </value>
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Gets the select command.
        /// </summary>
        /// <value>
        /// The select command.
        /// </value>
        public ICommand SelectCommand { get; }


        /// <summary>
        /// Adds the more row.
        /// </summary>
        public void AddMoreRow()
        {
            // Appends a blank filter row. Because GenericSearches is an ObservableCollection, the
            // new row shows in the bound list without the property being reassigned.
            GenericSearches.Add(new SearchModel());
        }

        /// <summary>
        /// Loads the initial content.
        /// </summary>
        private void LoadInitialContent()
        {
            // Initialize GenericSearches with at least one search model
            GenericSearches = [new SearchModel()];

            // Load column names
            ColumnNames = ManageDatabase.GetTableSchemaToList(true);

            // Load action types
            ActionTypes =
            [
                "Start With",
                "End With",
                "Contain"
            ];

            // Load do or do nots
            DoOrDoNots =
            [
                "Do",
                "Do not"
            ];

            // Initialize SelectFromText and SelectToText
            SelectFromText = 1; // Default start value
            // The table's row count is the default upper bound, so the initial range covers every
            // row. With 500 stored rows the defaults are 1 to 500.
            SelectToText = ManageDatabase.GetRowCountOfTable();
            // The count is queried a second time rather than reused, and the amount defaults to
            // the same value, asking for every row in the range. If the count is 0, To and Amount
            // both start at 0, and the first check in OnSelect refuses Select until the user
            // enters values.
            AmountToSelect = ManageDatabase.GetRowCountOfTable();
        }

        /// <summary>
        /// Selects the and close.
        /// </summary>
        private void OnSelect()
        {
            // Validate inputs
            if (SelectFromText <= 0 || SelectToText <= 0)
            {
                // Bounds of zero or less are treated as empty fields. The dialog stays open so
                // they can be corrected.
                MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (AmountToSelect <= 0)
            {
                MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Perform the selection
            var selector = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);
            // SelectedEmails is replaced even when the result is empty. After a fruitless attempt
            // it therefore holds that empty table rather than the initial one.
            SelectedEmails = selector.SelectDataSorter(GenericSearches, SelectSortedEmail);

            if (SelectedEmails.Rows.Count == 0)
            {
                MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Close the dialog and return the selected emails
            window.DialogResult = true;
            // DialogResult can only be set on a window opened with ShowDialog. True tells the
            // caller to read SelectedEmails.
            window.Close();
        }

        /// <summary>
        /// Cancels the and close.
        /// </summary>
        private void OnCancel()
        {
            // False tells the caller to ignore SelectedEmails, which may still hold an empty table
            // from an earlier attempt.
            window.DialogResult = false;
            window.Close();
        }
    }
}
