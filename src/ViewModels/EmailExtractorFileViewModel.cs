/*
 * Finds e-mail addresses in a chosen file or folder and shows each one with its source file, while
 * tracking counts, elapsed time and pause or stop state for the view. The search and timer
 * services are built with this instance so they can call back into its public members through the
 * contract interfaces it implements. Each address reported back is numbered from a running
 * counter, stored through the database helper and added to the bound list. Every change to the
 * searching or selection state is followed by NotifyAppButton, so the four command buttons enable
 * and disable correctly.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.EmailExtractorFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels;

public partial class EmailExtractorFileViewModel : ObservableObject, IFileSearchServiceContract, ITimerServiceContract,
    ISaveDefaultData
{
    private readonly CustomDialogService customDialogService = new();
    private readonly FileAndFolderService fileAndFolderService = new();
    private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();
    private readonly SearchFileService searchFileService;
    private readonly TimerService timerService;
    /// <summary>
    /// Lives only for one run of StartSearchAsync and is null at all other times, so stopping
    /// outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;
    /// <summary>
    /// Running row number across every file and run, never reset here: if two addresses come from
    /// the first file and one from the next, they get 1, 2 and 3.
    /// </summary>
    [ObservableProperty] private int counter;
    [ObservableProperty] private ObservableCollection<Models.EmailExtractorModels.FoundEmailModel> extractorDataItems = [];
    [ObservableProperty] private string fileName = "Select a file";
    [ObservableProperty] private string fileOrFolderLocation = string.Empty;
    [ObservableProperty] private string folderName = "Select a folder";
    [ObservableProperty] private int numberOfEmailExtracted;
    [ObservableProperty] private int numberOfFileSearched;

    [ObservableProperty] private string pauseButtonContent = "Pause Search";

    [ObservableProperty] private bool pauseSearch;

    [ObservableProperty] private string processTime = "0 seconds";

    [ObservableProperty] private bool searching;
    [ObservableProperty] private bool stopSearch;

    [ObservableProperty] private string? saveFolderLocation;

    /// <summary>
    /// The commands are created before the services, and the services receive this instance before
    /// LoadDefaultData runs.
    /// </summary>
    public EmailExtractorFileViewModel()
    {
        StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
        SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
        FileSelectorCommand = new RelayCommand(FileSelector);
        FolderSelectorCommand = new RelayCommand(FolderSelector);
        PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
        StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);
        searchFileService = new SearchFileService(this);
        timerService = new TimerService(this);
        LoadDefaultData();
    }

    public IRelayCommand StartSearchCommand { get; }
    public IRelayCommand SaveToFileCommand { get; }
    public IRelayCommand FileSelectorCommand { get; }
    public IRelayCommand FolderSelectorCommand { get; }
    public IRelayCommand PauseSearchCommand { get; }
    public IRelayCommand StopSearchCommand { get; }

    /// <summary>
    /// Each address gets the next Counter value as its No before it is stored and shown.
    /// </summary>
    public void FileHasEmail(List<string> emailResult, string file)
    {
        foreach (var email in emailResult)
        {
            Counter++;
            var emailModel = new Models.EmailExtractorModels.FoundEmailModel()
            {
                No = Counter,
                Email = email,
                File = file
            };
            saveToDatabaseHelper.InsertIntoExtractorData(email, 3, file, 0);

            // The row is queued on the UI dispatcher, so the bound collection is only changed on
            // the UI thread, whichever thread calls this method.
            Application.Current.Dispatcher.InvokeAsync(() => { ExtractorDataItems.Add(emailModel); });
        }
    }

    public void IncrementNumberOfFileSearched()
    {
        NumberOfFileSearched++;
    }

    public void SaveDefaultData()
    {
    }

    /// <summary>
    /// This is the generated hook for PauseSearch, so the button label follows the flag whichever
    /// code changes it.
    /// </summary>
    partial void OnPauseSearchChanged(bool oldValue, bool newValue)
    {
        PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
        NotifyAppButton();
    }

    #region All Commands

    /// <summary>
    /// The search runs on a worker task and is awaited, so the window stays responsive and Pause
    /// and Stop can be clicked; the completion message appears only after it returns.
    /// </summary>
    public async Task StartSearchAsync()
    {
        // A new token source is made for each run, so a stop from an earlier run cannot cancel
        // this one.
        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        try
        {
            if (string.IsNullOrEmpty(FileOrFolderLocation))
            {
                CustomDialogService.ShowMessage("Please select a file or folder.");
                return;
            }

            
            timerService.StartTimer();
            Searching = true;
            NotifyAppButton();
            if (File.Exists(FileOrFolderLocation))
            {
                await Task.Run(() => searchFileService.SearchEmailsInFile(FileOrFolderLocation, token), token);
            }
            else if (Directory.Exists(FileOrFolderLocation))
            {
                await Task.Run(() => searchFileService.SearchEmailsInFolder(FileOrFolderLocation, token), token);
            }
            else
            {
                CustomDialogService.ShowMessage("Invalid file or folder location.");
                return;
            }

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
            
            var dataTable = new DataTable();
            dataTable.Columns.Add("No", typeof(int));
            dataTable.Columns.Add("Email", typeof(string));
            dataTable.Columns.Add("File", typeof(string));

            foreach (var item in ExtractorDataItems)
            {
                var row = dataTable.NewRow();
                // The model fields can be null, so they are replaced with 0 or an empty string to
                // fit the typed columns.
                row["No"] = item.No ?? 0;
                row["Email"] = item.Email ?? string.Empty;
                row["File"] = item.File ?? string.Empty;
                dataTable.Rows.Add(row);
            }

            FileAndFolderService.ExportDataTable(dataTable);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private bool CanStart()
    {
        return !Searching && !string.IsNullOrEmpty(FileOrFolderLocation);
    }

    private bool CanPause()
    {
        return Searching;
    }

    private bool CanStop()
    {
        return Searching;
    }

    private bool CanSave()
    {
        // Count is checked through a null-conditional, so a null collection counts as nothing to
        // save.
        return ExtractorDataItems?.Count > 0 && !Searching;
    }

    private void PauseSearchAction()
    {
        try
        {
            // The flag and the timer are toggled together, so the pause state and the elapsed time
            // stay in step.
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
        cancellationTokenSource?.Cancel();
        StopSearch = true;
        NotifyAppButton();
    }

    /// <summary>
    /// The commands do not re-check their conditions on their own, so this must run after any
    /// change to Searching, PauseSearch, FileOrFolderLocation or the results.
    /// </summary>
    private void NotifyAppButton()
    {
        StartSearchCommand.NotifyCanExecuteChanged();
        PauseSearchCommand.NotifyCanExecuteChanged();
        StopSearchCommand.NotifyCanExecuteChanged();
        SaveToFileCommand.NotifyCanExecuteChanged();
    }

    private void FileSelector()
    {
        var location = fileAndFolderService.AllFileSelector();
        // An empty or cancelled selection keeps the earlier location and both labels.
        if (string.IsNullOrWhiteSpace(location)) return;

        FileOrFolderLocation = location;
        // The folder label is reset so the view shows only one active selection at a time.
        FileName = FileOrFolderLocation;
        FolderName = "Select a folder";
        NotifyAppButton();
    }

    private void FolderSelector()
    {
        var location = fileAndFolderService.AllFolderSelector();
        if (string.IsNullOrWhiteSpace(location)) return;

        FileOrFolderLocation = location;
        FolderName = FileOrFolderLocation;
        FileName = "Select a file";
        NotifyAppButton();
    }

    #endregion

    #region Loading Stored Default Data

    private void LoadDefaultData()
    {
    }

    #endregion
}
