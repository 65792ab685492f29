/*
 * Lets the user pick stored addresses for verification. The constructor builds the commands and
 * loads the choice lists, one blank filter row and the range defaults. Select checks its inputs,
 * then passes the filter rows, from/to range, amount and verified-email flag to one
 * SelectFromDatabase call. Only a non-empty result closes the window with DialogResult true; the
 * caller then reads SelectedEmails.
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
    /// The view model for the verifier database selector dialog.
    /// </summary>
    /// <seealso cref="CommunityToolkit.Mvvm.ComponentModel.ObservableObject" />
    public partial class VerifierDatabaseSelectorViewModel : ObservableObject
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
        /// The select to text
        /// </summary>
        [ObservableProperty]
        private int selectToText;

        /// <summary>
        /// The select verified email
        /// </summary>
        [ObservableProperty]
        private bool selectVerifiedEmail;

        /// <summary>
        /// The window
        /// </summary>
        private readonly Window window;

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifierDatabaseSelectorViewModel"/> class.
        /// </summary>
        /// <param name="window">The window.</param>
        public VerifierDatabaseSelectorViewModel(Window window)
        {
            SelectCommand = new RelayCommand(OnSelect);
            CancelCommand = new RelayCommand(OnCancel);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);
            this.window = window;
            // ActionTypes, ColumnNames and DoOrDoNots raise no change notification. They are
            // filled once, during construction, and are not changed afterwards.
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
            // Adds a blank filter row. The bound list shows it at once because the collection
            // itself raises the change.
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
            // The default upper bound is the table's row count, so the range starts as the whole
            // table: with 1,200 rows it is 1 to 1,200.
            SelectToText = ManageDatabase.GetRowCountOfTable();
            // The amount defaults to that same count, asking for every row of the range. A count
            // of 0 leaves To and Amount at 0, which the first check in OnSelect rejects.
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
                // Bounds of zero or less count as unfilled. The message leaves the dialog open for
                // another try.
                MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A non-positive amount is rejected before any query is built.
            if (AmountToSelect <= 0)
            {
                MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Perform the selection
            var selector = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);
            // SelectVerifiedEmail is the flag passed here. SelectedEmails is replaced even by an
            // empty result, which then stays in the property.
            SelectedEmails = selector.SelectDataVerifier(GenericSearches, SelectVerifiedEmail);

            if (SelectedEmails.Rows.Count == 0)
            {
                MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Close the dialog and return the selected emails
            window.DialogResult = true;
            // DialogResult can only be set on a window shown with ShowDialog. True signals that
            // SelectedEmails holds rows.
            window.Close();
        }

        /// <summary>
        /// Cancels the and close.
        /// </summary>
        private void OnCancel()
        {
            // False tells the caller to discard SelectedEmails, which may hold an empty table from
            // an earlier try.
            window.DialogResult = false;
            window.Close();
        }
    }
}
