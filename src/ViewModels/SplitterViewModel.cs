/*
 * A view model that counts the lines of a chosen CSV or TXT file and splits it into numbered part
 * files of NumberOfRow lines each, in a folder picked when splitting starts. Picking a file sets
 * the path, which updates the split command's enabled state and the shown name, and counts lines
 * on a background thread. Splitting reads the source line by line and keeps only one part file
 * open at a time. The two header flags are kept consistent by change handlers, and they are saved
 * and reloaded as strings together with the row count.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ookii.Dialogs.Wpf;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.ViewModels;

public partial class SplitterViewModel : ObservableObject, ISaveDefaultData
{
    [ObservableProperty] private bool firstRowContainHeader;
    [ObservableProperty] private bool includeFirstRowCheckMark;
    [ObservableProperty] private int numberOfRow;
    /// <summary>
    /// Counts every line of the file, including any header row and blank lines.
    /// </summary>
    [ObservableProperty] private int totalEmail;
    private readonly StringBuilder csvContent = new();
    private readonly CustomDialogService customDialogService = new();
    private readonly FileAndFolderService fileAndFolderService = new();



    [ObservableProperty] private string fileName = "Select a CSV or TXT File";
    [ObservableProperty] private string fileOrFolderLocation = string.Empty;



    public SplitterViewModel()
    {
        FileSelectorCommand = new AsyncRelayCommand(SelectFile);
        StartTaskCommand = new AsyncRelayCommand(StartSplittingAsync, CanSplit);
        LoadDefaultData();
    }

    public void SaveDefaultData()
    {
        UserSaveDataService.SaveUserData("splitterFirstRowContainHeaderValue", FirstRowContainHeader.ToString());
        UserSaveDataService.SaveUserData("splitterIncludeFirstRowCheckMarkValue", IncludeFirstRowCheckMark.ToString());
        UserSaveDataService.SaveUserData("splitterNumberOfRowValue", NumberOfRow.ToString());
    }
   


    public IRelayCommand FileSelectorCommand { get; }
    public IAsyncRelayCommand StartTaskCommand { get; }

    private bool CanSplit() => !string.IsNullOrEmpty(FileOrFolderLocation) && NumberOfRow > 0;

    private async Task StartSplittingAsync()
    {
        // The check is repeated here so that a call made while the command is disabled still shows
        // a message.
        if (string.IsNullOrEmpty(FileOrFolderLocation) || NumberOfRow <= 0)
        {
            CustomDialogService.ShowMessage("Please select a CSV file and specify the number of rows per file.");
            return;
        }

        VistaFolderBrowserDialog dialog = new();

        if (dialog.ShowDialog() is not true) return;

        var saveFolder = dialog.SelectedPath;

        try
        {
            await Task.Run(() =>
            {
                int fileNumber = 1;
                string header = string.Empty;

                using var reader = new StreamReader(FileOrFolderLocation);

                // Reading the header here removes it from the data rows. On an empty file ReadLine
                // gives null, which the IsNullOrEmpty check below handles.
                if (FirstRowContainHeader) header = reader.ReadLine();

                // EndOfStream is checked before a writer is opened, so no empty trailing part is
                // created.
                while (!reader.EndOfStream)
                {
                    // For list.csv the parts are list_0001.csv, list_0002.csv and so on. With 250 data
                    // lines and NumberOfRow 100, the parts hold 100, 100 and 50 lines.
                    using var writer = new StreamWriter(Path.Combine(saveFolder, $"{Path.GetFileNameWithoutExtension(FileOrFolderLocation)}_{fileNumber:D4}{Path.GetExtension(FileOrFolderLocation)}"));
                    if (!string.IsNullOrEmpty(header) && IncludeFirstRowCheckMark)
                        writer.WriteLine(header);

                    for (int i = 0; i < NumberOfRow && !reader.EndOfStream; i++)
                    {
                        var line = reader.ReadLine();
                        if (line != null)
                            writer.WriteLine(line);
                    }
                    fileNumber++;
                }
            });

            CustomDialogService.ShowMessage("CSV file has been split successfully!");
        }
        catch (Exception ex)
        {
            ErrorLogger.KnownErrorAndLogError("An error occurred while splitting the file", ex);
        }
    }


     

    private async Task SelectFile()
    {
        FileOrFolderLocation = fileAndFolderService.CsvAndTxtFileSelector();
         
        // An empty path returns here, and TotalEmail keeps its earlier value.
        if (string.IsNullOrEmpty(FileOrFolderLocation))
            return;
        try
        {
            // If the read fails, the error is logged and the count is left unchanged.
            TotalEmail = await Task.Run(() => File.ReadLines(FileOrFolderLocation).Count());
        }
        catch (Exception ex)
        {

            ErrorLogger.LogError(ex);
        }
    }



    partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
    {
        StartTaskCommand.NotifyCanExecuteChanged();
        FileName = newValue;
    }

    private void LoadDefaultData()
    {
        // Any value other than "True", including a missing one, loads as false.
        FirstRowContainHeader = UserSaveDataService.RetrieveUserData("splitterFirstRowContainHeaderValue") == "True";
        IncludeFirstRowCheckMark = UserSaveDataService.RetrieveUserData("splitterIncludeFirstRowCheckMarkValue") == "True";
        NumberOfRow = int.TryParse(UserSaveDataService.RetrieveUserData("splitterNumberOfRowValue"), out var n) ? n : 100;
    }

    partial void OnFirstRowContainHeaderChanged(bool oldValue, bool newValue)
    {
        // Clearing the header flag also clears the option to repeat the header. Each handler only
        // sets values that the other handler ignores, so they never trigger each other in a loop.
        if (!newValue) IncludeFirstRowCheckMark = false;
    }

    partial void OnIncludeFirstRowCheckMarkChanged(bool oldValue, bool newValue)
    {
        if (newValue) FirstRowContainHeader = true;
    }

 

}
