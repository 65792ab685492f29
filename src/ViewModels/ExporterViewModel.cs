/*
 * Runs filtered searches over the stored address table and exports the results. The user edits
 * rows in GenericSearches; StartSearch passes them with the ExportAmount, ExportFrom and ExportTo
 * values to SelectFromDatabase and hands the returned table to ProcessResults. ProcessResults
 * swaps that table into the grid, updates the selected count and re-checks the export command,
 * which is enabled only while the grid has rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Ultimate_Email_Manager.Models.ExporterModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;


namespace Ultimate_Email_Manager.ViewModels
{
    public partial class ExporterViewModel : ObservableObject, ISaveDefaultData
    {
        /// <summary>
        /// Row count of the latest search result, set only in ProcessResults.
        /// </summary>
        [ObservableProperty]
        private int totalSelectedEmailCounter;

        /// <summary>
        /// Each initializer queries the row count separately, so a 500-row table starts with amount
        /// 500 and range 1 to 500.
        /// </summary>
        [ObservableProperty]
        private int exportAmount = ManageDatabase.GetRowCountOfTable();
        [ObservableProperty]
        private int exportFrom = 1;
        [ObservableProperty]
        private int exportTo = ManageDatabase.GetRowCountOfTable();

        [ObservableProperty]
        private ObservableCollection<SearchModel> genericSearches = [];


        [ObservableProperty]
        private int totalEmailCounter = ManageDatabase.GetRowCountOfTable();
        [ObservableProperty]
        private DataTable emailListDataGrid = new();


        public ExporterViewModel()
        {
            StartSearchCommand = new RelayCommand(StartSearch);
            // CanExport is not re-evaluated automatically; ProcessResults must raise
            // NotifyCanExecuteChanged after the grid changes.
            ExportEmailCommand = new RelayCommand(ExportEmail, CanExport);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);

            LoadDefaultData();
            LoadInitialContent();
        }


        public List<string> ActionTypes { get; private set; }
        public List<string> ColumnNames { get; private set; }
        public List<string> DoOrDoNots { get; private set; }


        public IRelayCommand AddMoreRowCommand { get; }
        public IRelayCommand ExportEmailCommand { get; }
        public IRelayCommand StartSearchCommand { get; }


        public void SaveDefaultData() { }


        public void AddMoreRow() => GenericSearches.Add(new SearchModel());


        private bool CanExport() => EmailListDataGrid.Rows.Count > 0;


        private void ExportEmail() => FileAndFolderService.ExportDataTable(EmailListDataGrid);


        private void LoadDefaultData() { }

        private void LoadInitialContent()
        {
            // Starts with one blank filter row so the user has a row to fill in before adding
            // more.
            GenericSearches =
            [
                new()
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
        }

        private void StartSearch()
        {
            try
            {
                // The range and amount are read at click time, so edits made after a search apply
                // only to the next one.
                var searchService = new SelectFromDatabase(ExportAmount, ExportFrom, ExportTo);

                var dataTable = searchService.SelectData(GenericSearches);

                ProcessResults(dataTable);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void ProcessResults(DataTable dataTable)
        {
            EmailListDataGrid.Clear();
            // Assigning a new instance raises the property change the view needs to rebind to the
            // new result table.
            EmailListDataGrid = dataTable;
            TotalSelectedEmailCounter = dataTable.Rows.Count;

            // Notify
            ExportEmailCommand.NotifyCanExecuteChanged();
        }
    }
}
