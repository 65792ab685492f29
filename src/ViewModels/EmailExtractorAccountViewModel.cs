/*
 * Holds the state and commands behind the account-based email extractor screen: a list of mail
 * accounts, a parallel search over them, pause and stop controls, live results and a table export.
 * Starting a search creates a cancellation token and runs one background task per valid account;
 * each task goes through SearchAccountService. The service reports back through the contract
 * methods implemented here, such as ServerHasEmail, which numbers each address, stores it and adds
 * it to the bound collection on the UI thread. Each command's enabled state depends on Searching,
 * the account list and the result count, so every change to these is followed by NotifyAppButton.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ExcelDataReader;
using Ultimate_Email_Manager.Models.EmailExtractorModels;
using Ultimate_Email_Manager.Models.EmailExtractorModels.AccountModels;
using Ultimate_Email_Manager.Services;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.EmailExtractorFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Views.Dialogs;
namespace Ultimate_Email_Manager.ViewModels
{
    public partial class EmailExtractorAccountViewModel : ObservableObject, IEmailInboxGetterServiceContract, ITimerServiceContract, ISaveDefaultData
    {
        /// <summary>
        /// Both services receive this view model, so they can call back into the contract
        /// interfaces it implements.
        /// </summary>
        private readonly SearchAccountService searchAccountService;
        private readonly TimerService timerService;
        /// <summary>
        /// A new source is made for each search; the finally block of StartSearchAsync disposes it
        /// and sets it to null, so StopSearchAction does nothing between searches.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// ServerAdded is the list shown to the user, while ImapSettingsCollection is the list
        /// StartSearchAsync walks; AddServer fills both with the same AccountModel objects.
        /// </summary>
        public ObservableCollection<AccountModel> ServerAdded { get; set; } = [];
        public List<AccountModel>? ImapSettingsCollection { get; set; }

        /// <summary>
        /// A running number across all accounts in the session, so results from different servers
        /// share one numbering.
        /// </summary>
        [ObservableProperty]
        int counter;

        [ObservableProperty]
        bool isSearchBodyChecked;

        [ObservableProperty]
        int numberOfInboxSearched;

        [ObservableProperty]
        string pauseButtonContent = "Pause Search";

        [ObservableProperty]
        bool pauseSearch;

        [ObservableProperty]
        string processTime = "0 seconds";

        [ObservableProperty]
        bool searching;

        [ObservableProperty]
        bool stopSearch;

        [ObservableProperty]
        string saveFolderLocation;

        /// <summary>
        /// Holds the account list from the last add-server dialog the user confirmed with OK.
        /// </summary>
        List<AccountModel> inMemoryServerSettingModels = [];

        #region ObservableCollections

        public ObservableCollection<FoundEmailModel> ExtractorDataItems { get; set; } = [];

        #endregion ObservableCollections

        /// <summary>
        /// Each command is paired with a CanX predicate; the buttons refresh only when
        /// NotifyAppButton is called.
        /// </summary>
        public EmailExtractorAccountViewModel()
        {
            StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
            PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
            StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);
            AddServerCommand = new RelayCommand(AddServer);

            searchAccountService = new SearchAccountService(this);
            timerService = new TimerService(this);

            // Restores the saved search-body choice before the view binds.
            LoadDefaultData();
        }

        public IRelayCommand StartSearchCommand { get; }
        public IRelayCommand SaveToFileCommand { get; }
        public IRelayCommand AddServerCommand { get; }
        public IRelayCommand PauseSearchCommand { get; }
        public IRelayCommand StopSearchCommand { get; }

        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();

        partial void OnPauseSearchChanged(bool oldValue, bool newValue)
        {
            // Runs whenever PauseSearch changes, so the button label and enabled states follow the
            // flag.
            PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
            NotifyAppButton();
        }

        /// <summary>
        /// Gets a batch of addresses for one server, possibly from a background search thread. For
        /// example, with Counter at 10 and three addresses, the rows are numbered 11, 12 and 13.
        /// </summary>
        public void ServerHasEmail(List<string> emailResult, string server)
        {
            try
            {
                foreach (var email in emailResult)
                {
                    Counter++;
                    var emailModel = new FoundEmailModel
                    {
                        No = Counter,
                        Email = email,
                        Server = server
                    };

                    // Each address is written to the database right away, before it appears in the
                    // grid.
                    saveToDatabaseHelper.InsertIntoExtractorData(
                        email,
                        4,
                        server, 
                        0
                    );

                    // Adding to ExtractorDataItems is sent to the UI thread because the collection
                    // is bound to the view; InvokeAsync does not wait, so rows can appear a little
                    // after Counter has advanced.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ExtractorDataItems.Add(emailModel);
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public void IncrementNumberOfInboxSearched()
        {
            NumberOfInboxSearched++;
            OnPropertyChanged(nameof(NumberOfInboxSearched));
        }

        /// <summary>
        /// Stores the flag as bool.ToString(), which is "True" or "False"; LoadDefaultData compares
        /// against "True".
        /// </summary>
        public void SaveDefaultData()
        {
            try
            {
                //save a text data
                UserSaveDataService.SaveUserData("emailExtractorAccountIsSearchBodyCheckedValue", IsSearchBodyChecked.ToString());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }


        /// <summary>
        /// Starts one task per valid account and waits for all of them; the finally block puts the
        /// screen back in the idle state whatever the outcome.
        /// </summary>
        public async Task StartSearchAsync()
        {
            if (ImapSettingsCollection == null || ImapSettingsCollection.Count is 0)
            {
                CustomDialogService.ShowMessage("Add IMAP Settings");
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            try
            {
                token.ThrowIfCancellationRequested();

                Searching = true;
                NotifyAppButton();
                timerService.StartTimer();

                var serverTasks = new List<Task>();

                foreach (var server in ImapSettingsCollection)
                {
                    // An account missing a server, user name or password is reported and skipped;
                    // the other accounts are still searched.
                    if (string.IsNullOrWhiteSpace(server.ImapServer) ||
                        string.IsNullOrWhiteSpace(server.UserName) ||
                        string.IsNullOrWhiteSpace(server.Password))
                    {
                        CustomDialogService.ShowMessage($"Invalid settings for server: {server.ImapServer}");
                        continue;
                    }

                    var currentServer = server;
                    // Task.Run also gets the token. If cancellation comes before the delegate
                    // starts, that task ends as Canceled and the WhenAll await throws, which
                    // reaches the "Search Cancelled" branch. Cancellation inside the delegate is
                    // caught there, so that task completes normally.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // The pause flag is checked every 500 ms only before this account's
                            // search begins; after that, only the token is passed to the search.
                            while (PauseSearch)
                            {
                                // With a cancelled token, Task.Delay throws TaskCanceledException,
                                // an OperationCanceledException, which ends the wait loop.
                                await Task.Delay(500, token);
                                token.ThrowIfCancellationRequested();
                            }

                            // ServerType 1 uses the IMAP search and 2 uses POP; any other value
                            // only shows a message, and that task then ends.
                            switch (currentServer.ServerType)
                            {
                                case 1:
                                    await searchAccountService.SearchWithImap(
                                        currentServer.ImapServer,
                                        currentServer.ImapPort,
                                        currentServer.UserName,
                                        currentServer.Password,
                                        IsSearchBodyChecked,
                                        token);
                                    break;
                                case 2:
                                    await searchAccountService.SearchWithPop(
                                        currentServer.ImapServer,
                                        currentServer.ImapPort,
                                        currentServer.UserName,
                                        currentServer.Password,
                                        IsSearchBodyChecked,
                                        token);
                                    break;
                                default:
                                    CustomDialogService.ShowMessage("Invalid Server Type");
                                    break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Expected cancellation; no action needed here.
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogError(ex);
                            // A failure on one account is logged and shown but does not stop the
                            // other tasks.
                            CustomDialogService.ShowMessage($"Error searching server {currentServer.ImapServer}: {ex.Message}");
                        }
                    }, token);

                    serverTasks.Add(task);
                }

                // Completes only when every account task has finished, been cancelled or failed.
                await Task.WhenAll(serverTasks);
                CustomDialogService.ShowMessage("Searching Complete");
            }
            catch (OperationCanceledException)
            {
                CustomDialogService.ShowMessage("Search Cancelled.");
            }
            catch (Exception ex)
            {
                CustomDialogService.ShowMessage($"An error occurred: {ex.Message}");
            }
            finally
            {
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
                // The source was just set to null, so a stop request arriving now does nothing.
                Searching = false;
                // A stop during a pause also ends the pause, so the next run starts unpaused.
                PauseSearch = false;
                StopSearch = false;
                timerService.StopTimer();
                NotifyAppButton();
            }
        }




        /// <summary>
        /// Copies the current results into a three-column table for export. A missing number
        /// becomes DBNull and missing text becomes an empty string, so every row has all columns.
        /// </summary>
        private async Task ExportEmail()
        {
            try
            {
                var dataTable = new DataTable();
                dataTable.Columns.Add("No", typeof(int));
                dataTable.Columns.Add("Email", typeof(string));
                dataTable.Columns.Add("Server", typeof(string));

                foreach (var item in ExtractorDataItems)
                {
                    var row = dataTable.NewRow();
                    row["No"] = item.No.HasValue ? item.No.Value : DBNull.Value;
                    row["Email"] = item.Email ?? string.Empty;
                    row["Server"] = item.Server ?? string.Empty;
                    dataTable.Rows.Add(row);
                }
                FileAndFolderService.ExportDataTable(dataTable);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

        }


        /// <summary>
        /// Commands cache their CanExecute result, so this must run after any change to Searching,
        /// the account list or the results.
        /// </summary>
        private void NotifyAppButton()
        {
            StartSearchCommand.NotifyCanExecuteChanged();
            PauseSearchCommand.NotifyCanExecuteChanged();
            StopSearchCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
            AddServerCommand.NotifyCanExecuteChanged();
        }


        /// <summary>
        /// While Searching is true, Start and Save are disabled and Pause and Stop are enabled.
        /// Save also needs at least one result.
        /// </summary>
        private bool CanStart() => !Searching && ImapSettingsCollection != null && ImapSettingsCollection.Count > 0;
        private bool CanPause() => Searching;
        private bool CanSave() => ExtractorDataItems.Count > 0 && !Searching;
        private bool CanStop() => Searching;

        private void PauseSearchAction()
        {
            try
            {
                // Setting the property also fires OnPauseSearchChanged, which updates the label;
                // the timer is toggled together with the flag.
                PauseSearch = !PauseSearch;
                timerService.ToggleTimer();
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void StopSearchAction()
        {
            // Running tasks see the cancellation through the token passed to Task.Delay and to the
            // search methods.
            cancellationTokenSource?.Cancel();
            StopSearch = true;
            NotifyAppButton();
        }


        /// <summary>
        /// Replaces the whole account list with the one from the dialog rather than adding to it.
        /// </summary>
        private void AddServer()
        {
            try
            {
                int i = 0;

                // Open the dialog for adding a new server configuration
                var dialog = new AccountExtractorServer();
                // Only an OK result replaces the in-memory list; on cancel the previous list
                // stays.
                if (dialog.ShowDialog() == true)
                {
                    // Copy the new server configuration to the in-memory collection
                    inMemoryServerSettingModels = dialog.InMemoryServerSettingModels;
                }

                // An empty list leaves the current accounts unchanged.
                if (inMemoryServerSettingModels.Count > 0)
                {
                    ServerAdded.Clear(); // Clear before adding new servers
                    ImapSettingsCollection?.Clear();
                    // The new list is a copy of the dialog's list but holds the same AccountModel
                    // objects, so the numbers set below also show through ImapSettingsCollection.
                    ImapSettingsCollection = new(inMemoryServerSettingModels);

                    foreach (var server in inMemoryServerSettingModels)
                    {
                        // Increment the counter for each server
                        server.No = ++i;

                        // Add to the ObservableCollection to display in the DataGrid
                        ServerAdded.Add(server);
                    }

                    NotifyAppButton();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// A missing or unexpected stored value leaves the option unchecked, because only the exact
        /// text "True" turns it on.
        /// </summary>
        private void LoadDefaultData()
        {
            try
            {
                this.IsSearchBodyChecked = UserSaveDataService.RetrieveUserData("emailExtractorAccountIsSearchBodyCheckedValue") == "True";

            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }
}
