/*
 * A view model that runs a multi-worker e-mail crawl over a list of websites, listing each address
 * found once. StartSearchAsync turns the URL text into lines and awaits WebsiteSearchService,
 * passing the depth, worker count and a per-run cancellation token. The service and TimerService
 * are built with this view model, and UrlHasEmail and IncrementNumberOfUrlSearched serve as the
 * service's callbacks. The Searching flag drives the enabled state of every command, and
 * NotifyAppButton must be called after each change to it. Settings are loaded in the constructor
 * and written back through SaveDefaultData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ultimate_Email_Manager.Models.EmailExtractorModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.EmailExtractorFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class EmailExtractorWebsiteViewModel : ObservableObject, IWebsiteServiceContract, ITimerServiceContract, ISaveDefaultData
    {

        private readonly CustomDialogService customDialogService = new CustomDialogService();
        private readonly TimerService timerService;
        private readonly WebsiteSearchService websiteService;
        /// <summary>
        /// Used as a concurrent set; the byte value is ignored. TryAdd returns true only for the
        /// first insert of a key, so an address reported by several workers is handled once.
        /// StartSearchAsync does not clear it, so an address seen in an earlier run of this
        /// instance is not listed again.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> processedEmails = new ConcurrentDictionary<string, byte>();
        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new SaveToDatabaseHelper();
        private readonly FileAndFolderService fileAndFolderService = new FileAndFolderService();

        [ObservableProperty]
        private int counter;

        [ObservableProperty]
        private int currentDepth = 1;

        [ObservableProperty]
        private int depthSearched = 1;

        [ObservableProperty]
        private int depthToSearch = 1;

        [ObservableProperty]
        private string keywordsList = "Enter Keyword";

        public ObservableCollection<FoundEmailModel> ExtractorDataItems { get; } = new ObservableCollection<FoundEmailModel>();

        [ObservableProperty]
        private int numberOfBadUrl;

        [ObservableProperty]
        private int numberOfUrlSearched;

        [ObservableProperty]
        private string pauseButtonContent = "Pause Search";

        [ObservableProperty]
        private bool pauseSearch;

        [ObservableProperty]
        private string processTime = "0 seconds";

        [ObservableProperty]
        private bool searching;

        [ObservableProperty]
        private bool stopSearch;

        [ObservableProperty]
        private string? websiteList;

        [ObservableProperty]
        private int websiteThreadCount = 25;

        [ObservableProperty]
        private string? saveFolderLocation;
        /// <summary>
        /// Created at the start of each run, then disposed and set to null in StartSearchAsync's
        /// finally block. While idle it is null, so StopSearchAction then does nothing beyond
        /// setting flags.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        public EmailExtractorWebsiteViewModel()
        {
            // Each command has a can-execute predicate that the UI re-evaluates only when
            // NotifyAppButton raises NotifyCanExecuteChanged.
            StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
            PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
            StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
            // Both services receive this instance and report back to it through the contract
            // interfaces it implements.
            timerService = new TimerService(this);
            websiteService = new WebsiteSearchService(this);
            LoadDefaultData();
        }

        public IRelayCommand StartSearchCommand { get; }
        public IRelayCommand PauseSearchCommand { get; }
        public IRelayCommand StopSearchCommand { get; }
        public IRelayCommand SaveToFileCommand { get; }

        public void SaveDefaultData()
        {
            // Values are stored as strings under the same keys that LoadDefaultData reads back.
            UserSaveDataService.SaveUserData("emailExtractorWebsiteDepthToSearchValue", DepthToSearch.ToString());
            UserSaveDataService.SaveUserData("emailExtractorWebsitePageWebsiteThreadCount", WebsiteThreadCount.ToString());
            UserSaveDataService.SaveUserData("emailExtractorWebsiteKeywordsList", KeywordsList);
        }

        /// <summary>
        /// Only addresses not seen before are numbered. For example, with an empty set, the input
        /// [a, b, a] gives a as No 1 and b as No 2, and the second a is skipped. Each new address
        /// is stored in the database before it is queued for display.
        /// </summary>
        public void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth)
        {
            foreach (var email in emailResult)
            {
                if (processedEmails.TryAdd(email, 0))
                {
                    Counter++;
                    var emailModel = new FoundEmailModel
                    {
                        No = Counter,
                        Email = email,
                        Url = mainUrl,
                        Depth = currentDepth
                    };
                    saveToDatabaseHelper.InsertIntoExtractorData(email, 2, mainUrl, currentDepth);
                    // The bound ObservableCollection must be changed on the UI thread, so the add
                    // is posted to the dispatcher. It is not awaited, so the reporting caller
                    // continues at once.
                    Application.Current.Dispatcher.InvokeAsync(() => ExtractorDataItems.Add(emailModel));
                }
            }
        }

        public void IncrementNumberOfUrlSearched()
        {
            NumberOfUrlSearched++;
        }

        // This section handles command methods
        public async Task StartSearchAsync()
        {
            // A fresh source is created for each run, so a cancel from an earlier run cannot
            // affect this one.
            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            try
            {
                // Only null is rejected. An empty string passes and produces an empty list of
                // websites.
                if (WebsiteList is null)
                {
                    CustomDialogService.ShowMessage("Add URL to start.");
                    return;
                }
                // The text is split on '\n' only, and empty entries are dropped, so "a\n\nb"
                // yields two entries.
                List<string> websiteLines = WebsiteList.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

                Searching = true;
                NotifyAppButton();
                timerService.StartTimer();


                // Numbering and the visible list reset at the start of each run.
                Counter = 0;
                ExtractorDataItems.Clear();

                // Control stays here until the crawl finishes. If cancellation surfaces as an
                // OperationCanceledException, it is reported as "Search Cancelled."
                await websiteService.StartWebsiteSearch(websiteLines, DepthToSearch, WebsiteThreadCount, cancellationToken);


                CustomDialogService.ShowMessage("Search Completed.");
            }
            catch (OperationCanceledException)
            {
                CustomDialogService.ShowMessage("Search Cancelled.");
            }
            catch (Exception ex)
            {
                CustomDialogService.ShowMessage("An error occurred: " + ex.Message);
            }
            finally
            {
                // This block runs on every exit path, including the early return for a missing
                // list. That path therefore also calls StopTimer and refreshes the buttons.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;

                // A stop during a pause also ends the pause, so the next run starts unpaused.
                PauseSearch = false;
                StopSearch = false;
                Searching = false;
                timerService.StopTimer();
                NotifyAppButton();
            }
        }

        private async Task ExportEmail()
        {
            try
            {
                // The table's columns match FoundEmailModel's. A null No or Depth is written as
                // DBNull, and a null text field is written as an empty string. Any failure is
                // logged, not shown to the user.
                var dt = new DataTable();

                dt.Columns.Add("No", typeof(int));
                dt.Columns.Add("Email", typeof(string));
                dt.Columns.Add("Url", typeof(string));
                dt.Columns.Add("Depth", typeof(int));

                foreach (var item in ExtractorDataItems)
                {
                    var row = dt.NewRow();
                    row["No"] = (item.No.HasValue) ? item.No.Value : DBNull.Value;
                    row["Email"] = item.Email ?? string.Empty;
                    row["Url"] = item.Url ?? string.Empty;
                    row["Depth"] = (item.Depth.HasValue) ? item.Depth.Value : DBNull.Value;
                    dt.Rows.Add(row);
                }
                FileAndFolderService.ExportDataTable(dt);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }


        // Refreshes the can-execute state of all command buttons
        private void NotifyAppButton()
        {
            StartSearchCommand.NotifyCanExecuteChanged();
            PauseSearchCommand.NotifyCanExecuteChanged();
            StopSearchCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
        }

        // start command can execute when no search is running
        private bool CanStart() => !Searching;

        // pause command can execute when starting is true
        private bool CanPause() => Searching;


        // stop command can execute only if starting is true
        private bool CanStop() => Searching;

        // Save command can execute when data was found and no search is running
        private bool CanSave() => ExtractorDataItems.Count != 0 && !Searching;


        //Paues Search button action
        private void PauseSearchAction()
        {
            try
            {
                // Flipping this flag triggers OnPauseSearchChanged, which updates the button
                // label. The timer is toggled in step with the flag so that paused time is handled
                // with it.
                PauseSearch = !PauseSearch;
                timerService.ToggleTimer();
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// This generated hook runs on every change to PauseSearch, so the label always matches the
        /// flag, whatever sets it.
        /// </summary>
        partial void OnPauseSearchChanged(bool oldValue, bool newValue)
        {
            PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
            NotifyAppButton();
        }


        //Stop Search button action
        private void StopSearchAction()
        {

            // Cancel only signals the token. The running StartSearchAsync then clears Searching
            // and disposes the source in its finally block.
            cancellationTokenSource?.Cancel();
            StopSearch = true;

            NotifyAppButton();
        }

        //load default data when app starts
        private void LoadDefaultData()
        {
            // A saved value that is missing or not an integer falls back to a depth of 5 and a
            // thread count of 25. This replaces the field initializer values of 1 and 25.
            DepthToSearch = int.TryParse(UserSaveDataService.RetrieveUserData("emailExtractorWebsiteDepthToSearchValue"), out var depthToSearch) ? depthToSearch : 5;
            WebsiteThreadCount = int.TryParse(UserSaveDataService.RetrieveUserData("emailExtractorWebsitePageWebsiteThreadCount"), out var websiteThreadCount) ? websiteThreadCount : 25;
            KeywordsList = UserSaveDataService.RetrieveUserData("emailExtractorWebsiteKeywordsList") ?? "Enter Keyword";
        }
    }
}
