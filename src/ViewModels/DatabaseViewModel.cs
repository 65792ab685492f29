/*
 * Loads one page of stored e-mail addresses into a DataTable for the database screen, along with
 * the table's total row count. Next and previous commands move the page number, and the generated
 * change hooks reload data and refresh which buttons are enabled. The page size is restored from
 * user settings when the screen is built and saved through SaveDefaultData.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels;

public partial class DatabaseViewModel : ObservableObject, ISaveDefaultData
{
    /// <summary>
    /// Total row count of the table, compared by CanNext against the rows covered so far.
    /// </summary>
    [ObservableProperty] private int _totalEmailCounter;
    
    /// <summary>
    /// One-based page number; setting it reloads the grid through OnCurrentPageChanged.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
   
    [ObservableProperty]  private bool _isLoading; // Tracks loading state

    [ObservableProperty] private DataTable  _emailsDataItems = new();

    [ObservableProperty] private int _pageSize = 100;

    public DatabaseViewModel()
    {
        NextDataCommand = new AsyncRelayCommand(NextData, CanNext);
        PreviousDataCommand = new AsyncRelayCommand(PreviousData, CanPrevious);
        LoadDefaultData();
        LoadEmailsForCurrentPage();
    }


    public void LoadEmailsForCurrentPage()
    {
        try
        {
            IsLoading = true; // Start loading
            EmailsDataItems.Clear();
            // Assigning a new table raises a property change, so bound views pick up the new page.
            EmailsDataItems = SelectFromDatabase.SelectEmailsForDatabase(PageSize, CurrentPage);
            TotalEmailCounter = ManageDatabase.GetRowCountOfTable();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            // The shown message includes the full exception text.
            CustomDialogService.ShowMessage("An error occurred while loading emails." + ex);
        }
        finally
        {
            IsLoading = false; // End loading
            // Runs on success or failure, so the buttons are re-evaluated against the new count
            // and page.
            NotifyAppButton();
        }
    }


    public AsyncRelayCommand NextDataCommand { get; }

    public AsyncRelayCommand PreviousDataCommand { get; }

    private bool CanNext()
    {
        // With 250 rows and page size 100, page 2 allows next (200 < 250) but page 3 does not (300
        // < 250 is false).
        return !IsLoading && (CurrentPage * PageSize) < TotalEmailCounter;
    }

    private bool CanPrevious()
    {
        return !IsLoading && CurrentPage > 1;
    }

    private async Task NextData() 
    {
        try
        {
            // Increase the current page
            CurrentPage += 1;
            LoadEmailsForCurrentPage();
        }
        catch (Exception exception)
        {
           ErrorLogger.LogError(exception);
        }
    }


    public void SaveDefaultData()
    {
        UserSaveDataService.SaveUserData("databasePageSizeValue", PageSize.ToString());
    }


    private void LoadDefaultData()
    {
        // Falls back to 100 when no value is stored or it is not an integer.
        PageSize = int.TryParse(UserSaveDataService.RetrieveUserData("databasePageSizeValue"), out int number) ? number : 100;
        
    }

    private async Task PreviousData()
    {
        try
        {
            CurrentPage -= 1;
            LoadEmailsForCurrentPage();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private void NotifyAppButton()
    {
        NextDataCommand.NotifyCanExecuteChanged();
        PreviousDataCommand.NotifyCanExecuteChanged();
    }

    partial void OnCurrentPageChanged(int oldValue, int newValue)
    {
        NotifyAppButton();
        LoadEmailsForCurrentPage();
    }

    partial void OnPageSizeChanged(int oldValue, int newValue)
    {
        // A new page size returns to the first page.
        CurrentPage = 1;
        NotifyAppButton();
        LoadEmailsForCurrentPage();
    }

    partial void OnTotalEmailCounterChanged(int oldValue, int newValue)
    {
        NotifyAppButton();
    }

    partial void OnIsLoadingChanged(bool oldValue, bool newValue)
    {
        // Both buttons are disabled while a load is in progress.
        NotifyAppButton();
    }
}
