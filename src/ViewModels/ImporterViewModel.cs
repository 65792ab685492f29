/*
 * Runs an import screen. The user picks a CSV, text or Excel file, and its header row becomes a
 * set of panels, each pairing a header label with a database-column picker. The chosen pairs are
 * read back as a header-to-column mapping. Starting an import checks that some header maps to the
 * email column, may wait for the user to answer a tag prompt, resets the counters, starts the
 * timer, and runs the file preparation and the database import on worker tasks that share one
 * cancellation token. The import services report back through the interface methods, which raise
 * counters and gather new addresses into a bag that can later be saved to a file. IsImporting
 * decides which commands are enabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.ImporterFunctions;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using ExcelDataReader;
using System.Data;
using System.Threading;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class ImporterViewModel : ObservableObject, ITimerServiceContract, IImporterServiceContract,
        ISaveDefaultData
    {
        /// <summary>
        /// Passed to both preparation calls and to the database import; this class only clears it,
        /// on each file selection.
        /// </summary>
        private readonly List<string> allEmailList = [];
        /// <summary>
        /// Database column names, read when the view model is created and again after a column is
        /// added; the mapping ComboBoxes built for a file share this list as their ItemsSource.
        /// </summary>
        private List<string> databaseColumns = ManageDatabase.GetTableSchemaToList(false);
        private readonly FileAndFolderService fileAndFolderService = new();
        private readonly ImporterFunctions importerFunctions;
        /// <summary>
        /// A thread-safe bag, since UpdateNewEmail may be called from import worker tasks.
        /// LoadInitialContent seeds it with one "email" entry, so its count is one more than the
        /// number of new addresses found.
        /// </summary>
        private readonly ConcurrentBag<string> newEmailList = [];
        private readonly TimerService timerService;
        /// <summary>
        /// Created fresh for each import run and disposed in that run's finally block;
        /// StopImportButton cancels it to signal the prepare and import tasks.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        /// <summary>
        /// Holds the pending answer to the tag prompt: StartImportButtonAsync awaits its task, and
        /// the Yes and No buttons complete it.
        /// </summary>
        private TaskCompletionSource<bool>? tagCompletionSource;
        [ObservableProperty] private bool addTag;
        /// <summary>
        /// Button caption that doubles as a two-step state; AddColumnToTableButton branches on this
        /// exact text, so changing the captions changes the behavior.
        /// </summary>
        [ObservableProperty] private string addSpecialColumn = "Add More Column";
        [ObservableProperty] private int badEmail;
        [ObservableProperty] private string columnName = string.Empty;
        [ObservableProperty] private Visibility columnNameVisibility = Visibility.Collapsed;
        [ObservableProperty] private bool containHeader;
        [ObservableProperty] private Visibility containHeaderVisibility = Visibility.Collapsed;
        [ObservableProperty] private int counter;
        /// <summary>
        /// Each element is a StackPanel holding a TextBlock with a file header and a ComboBox of
        /// database columns; StartImportButtonAsync reads the mapping back out of these panels.
        /// </summary>
        [ObservableProperty] private ObservableCollection<UIElement> csvHeaderValue = [];
        [ObservableProperty] private string? customTagTextBox;

        [ObservableProperty] private Visibility customTagVisibility = Visibility.Collapsed;
        [ObservableProperty] private string fileName = "Select a file";

        [ObservableProperty] private string fileOrFolderLocation = string.Empty;

        [ObservableProperty] private bool isImporting;
        [ObservableProperty] private int newEmailCount;

        [ObservableProperty] private string pauseButtonContent = "Pause Import";

        [ObservableProperty] private bool pauseImport;

        [ObservableProperty] private string processTime = "0 seconds";

        [ObservableProperty] private Visibility saveNewEmail = Visibility.Collapsed;


        [ObservableProperty] private bool stopImport;

        [ObservableProperty] private int totalEmail;

        /// <summary>
        /// Commands are built before the services, and each pairs a handler with a CanExecute
        /// predicate; predicates that depend on observable properties are re-queried from the
        /// partial change handlers at the end of the class.
        /// </summary>
        public ImporterViewModel()
        {
            // Initialize commands
            SelectFileCommand = new RelayCommand(SelectFileButton, CanSelectFile);
            StartImportCommand = new AsyncRelayCommand(StartImportButtonAsync, CanStart);
            PauseImportCommand = new RelayCommand(PauseImportButton, CanPause);
            StopImportCommand = new RelayCommand(StopImportButton, CanStop);
            SaveNewEmailCommand = new RelayCommand(SaveNewEmailButton, CanSave);
            DownloadSampleCommand = new RelayCommand(DownloadSampleButton, CanDownloadSample);
            AddColumnToTableCommand = new RelayCommand(AddColumnToTableButton, CanAddColumn);
            TagYesButtonCommand = new RelayCommand(TagYesButton, CanTag);
            TagNoButtonCommand = new RelayCommand(TagNoButton);

            // Initialize services
            timerService = new TimerService(this);
            // Both services receive this instance and call back into it through the interfaces it
            // implements.
            importerFunctions = new ImporterFunctions(this);

            LoadDefaultData();
            // Seeds the new-email bag; EndImport and SaveNewEmailButton both see that seed entry.
            LoadInitialContent();
        }

        public IRelayCommand AddColumnToTableCommand { get; }
        public IRelayCommand DownloadSampleCommand { get; }

        public IRelayCommand PauseImportCommand { get; }
        public IRelayCommand SaveNewEmailCommand { get; }
        public IRelayCommand SelectFileCommand { get; }

        public IAsyncRelayCommand StartImportCommand { get; }

        public IRelayCommand StopImportCommand { get; }
        public IRelayCommand TagNoButtonCommand { get; }
        public IRelayCommand TagYesButtonCommand { get; }

        // Interfaces
        public void IncrementNumberOfEmailImported()
        {
            Counter++;
        }

        public void IncrementNumberOfBadEmails()
        {
            BadEmail++;
        }

        public void OnImportCompleted()
        {
            // InvokeAsync queues the work on the UI dispatcher, so this method can be called from
            // a worker thread. The timer stop and the IsImporting reset are also done in
            // StartImportButtonAsync's finally block.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Stop the timer
                timerService.StopTimer();
                IsImporting = false;
                EndImport();
            });
        }

        public void UpdateNewEmail(string email)
        {
            NewEmailCount++;
            // ConcurrentBag accepts adds from several threads at once.
            newEmailList.Add(email);
        }

        public void SaveDefaultData()
        {
        }

        public void AddColumnToTableButton()
        {
            // A click with caption "Add Special Column" or "Add More Column" only reveals the name
            // box and turns the caption into "Add"; a later click with caption "Add" does the
            // work.
            if (AddSpecialColumn is "Add Special Column" or "Add More Column")
            {
                ColumnNameVisibility = Visibility.Visible;
                AddSpecialColumn = "Add";
                return;
            }

            if (AddSpecialColumn == "Add")
            {
                // With a non-empty name the column is created, the box hidden and the caption set
                // to "Add Special Column", so the next click starts the cycle again. An empty name
                // leaves the caption at "Add" and shows a message.
                if (ColumnName != string.Empty)
                {
                    ManageDatabase.CreateColumn(ColumnName);
                    databaseColumns = ManageDatabase.GetTableSchemaToList(false);
                    ColumnNameVisibility = Visibility.Collapsed;
                    AddSpecialColumn = "Add Special Column";
                    return;
                }

                CustomDialogService.ShowMessage("Column Name is empty");
            }
        }

        public void DownloadSampleButton()
        {
            var sampleFileName = "Sample.csv";
            // Looks in the Assets folder under the application base directory, for example
            // <base>\Assets\Sample.csv.
            var sampleFilePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"), sampleFileName);

            if (!File.Exists(sampleFilePath))
            {
                CustomDialogService.ShowMessage("Can't find Sample.csv");
                return;
            }

            {
                var saveFileDialog = new Ookii.Dialogs.Wpf.VistaSaveFileDialog
                {
                    FileName = sampleFileName,
                    Filter = @"CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
                };

                // A cancelled or closed dialog returns false or null, and both end the method
                // here.
                if (saveFileDialog.ShowDialog() != true) return;

                {
                    var destinationPath = saveFileDialog.FileName;

                    try
                    {
                        // Overwrite is true, so an existing file at the chosen path is replaced; a
                        // failed copy is logged and shown to the user.
                        File.Copy(sampleFilePath, destinationPath, true);
                        CustomDialogService.ShowMessage("Sample file downloaded successfully.");
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.KnownErrorAndLogError("An error occurred while saving the sample file", ex);
                    }
                }
            }
        }

        public void EndImport()
        {
            try
            {
                // The threshold is above 1 because of the seeded "email" entry. With two new
                // addresses the bag holds three items and the save button appears; with none it
                // holds one and stays hidden.
                if (newEmailList.Count > 1)
                {
                    SaveNewEmail = Visibility.Visible;
                }

                CustomDialogService.ShowMessage(StopImport
                    ? "Data import Stopped!"
                    : "Data imported successfully!");
            }
            catch (Exception e)
            {
                ErrorLogger.LogError(e);
            }
        }

        public void PauseImportButton()
        {
            try
            {
                // Flipping the flag also runs OnPauseImportChanged, which swaps the caption
                // between "Pause Import" and "Resume Import"; the timer is toggled alongside it.
                PauseImport = !PauseImport;
                timerService.ToggleTimer();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public void SaveNewEmailButton()
        {
            // Create a SaveFileDialog instance
            var saveFileDialog = new Ookii.Dialogs.Wpf.VistaSaveFileDialog
            {
                Filter = @"CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
                // Set the title for the dialog window
                Title = @"Save Emails"
            };

            // Show the save file dialog and proceed only if a file is selected
            if (saveFileDialog.ShowDialog() != true) return;

            // Get the file path where the user wants to save the email list
            var filePath = saveFileDialog.FileName;

            try
            {
                // Write the email list to the selected file (each email on a separate line)
                using (var writer = new StreamWriter(filePath))
                {
                    // Writes one address per line, including the seeded "email" entry.
                    // ConcurrentBag does not enumerate in insertion order, so the lines need not
                    // follow the order in which addresses were found.
                    foreach (var email in newEmailList)
                    {
                        writer.WriteLine(email);
                    }
                }

                // Notify the user that the emails were saved successfully
                CustomDialogService.ShowMessage("New emails saved to file successfully!");
            }
            catch (Exception ex)
            {
                // Handle any errors that occur during the file saving process
                ErrorLogger.KnownErrorAndLogError("An error occurred while saving the file", ex);
            }
        }

        public void StopImportButton()
        {
            try
            {
                StopImport = true; // Stop import process
                // Cancel signals the token that StartImportButtonAsync passed into both worker
                // tasks; the null-conditional call does nothing if no import has started.
                cancellationTokenSource?.Cancel(); // Cancel the operation

                // Update UI elements
                PauseImport = false;
                // Setting PauseImport to false already resets the caption through
                // OnPauseImportChanged; this line sets the same text directly.
                PauseButtonContent = "Pause Import";
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                CustomDialogService.ShowMessage("An error occurred while stopping the email sending process.");
            }
        }

        public void TagNoButton()
        {
            // Completing the source resumes StartImportButtonAsync past its await. Yes and No both
            // let the import continue; No imports without the typed tag, and Yes is enabled just
            // when a tag has been typed.
            tagCompletionSource?.SetResult(false);
        }

        public void TagYesButton()
        {
            tagCompletionSource?.SetResult(true);
        }
        private bool CanPause()
        {
            return IsImporting;
        }

        private bool CanSelectFile()
        {
            return !IsImporting;
        }

        private static bool CanDownloadSample()
        {
            return true;
        }

        private bool CanAddColumn()
        {
            return !IsImporting;
        }

        private bool CanSave()
        {
            return !IsImporting;
        }

        private bool CanStart()
        {
            // Start needs a selected path and no run in progress; OnFileOrFolderLocationChanged
            // and OnIsImportingChanged re-query this predicate.
            return !IsImporting && !string.IsNullOrWhiteSpace(FileOrFolderLocation);
        }

        private bool CanStop()
        {
            return IsImporting;
        }

        private bool CanTag()
        {
            // Yes stays disabled until the tag prompt is open and a tag has been typed;
            // OnCustomTagTextBoxChanged re-queries this predicate on each text edit.
            return AddTag && !string.IsNullOrEmpty(CustomTagTextBox);
        }

        private void LoadDefaultData()
        {
        }

        private void LoadInitialContent()
        {
            newEmailList.Add("email");
            SaveNewEmail = Visibility.Collapsed;
        }

        private void SelectFileButton()
        {
            try
            {
                // Cleared first, so rows from a previous file are dropped even if this selection
                // is cancelled.
                allEmailList.Clear();

                FileOrFolderLocation = fileAndFolderService.AllFileSelector();

                // An empty path means the picker was dismissed. The old header panels then stay on
                // screen, but Start is disabled because the path is now empty.
                if (string.IsNullOrWhiteSpace(FileOrFolderLocation)) return;

                // ToLower makes the extension match case-insensitive, for example "List.CSV" gives
                // ".csv".
                var fileExtension = Path.GetExtension(FileOrFolderLocation).ToLower();
                CsvHeaderValue.Clear();

                switch (fileExtension)
                {
                    case ".csv":
                    case ".txt":
                    {
                        using var streamReader = new StreamReader(FileOrFolderLocation);

                        // Read the first line (headers)
                        var firstLine = streamReader.ReadLine();

                        // Only the first line is read here, and it is always treated as the header
                        // row for building the mapping, whatever ContainHeader is later set to.
                        if (string.IsNullOrEmpty(firstLine))
                        {
                            CustomDialogService.ShowMessage(
                                "The selected file is empty or does not have a header.");
                            return;
                        }

                        // Split the header line into column names
                        var headers = firstLine.Split(',').Select(column => column.Trim('"')).ToArray();

                        // The headers come from splitting on every comma and trimming surrounding
                        // quotes, so the line "Name","Email" gives Name and Email.
                        foreach (var header in headers)
                        {
                            // Container for each row (header + ComboBox)
                            var container = new StackPanel { Orientation = Orientation.Vertical };

                            // TextBlock for the header
                            var headerTextBlock = new TextBlock
                            {
                                Text = header,
                                Margin = new Thickness(5)
                            };

                            // ComboBox for column selection
                            var columnComboBox = new ComboBox
                            {
                                Margin = new Thickness(5),
                                MinWidth = 100,
                                ItemsSource = databaseColumns,
                                IsEditable = false
                            };

                            // Add header and ComboBox to the container
                            container.Children.Add(headerTextBlock);
                            container.Children.Add(columnComboBox);

                            // Add the container to the parent container
                            CsvHeaderValue.Add(container);
                        }

                        break;
                    }
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlsb":
                    case ".xls":
                    {
                        // Opened read-only; ExcelReaderFactory detects the workbook format from
                        // the stream's contents.
                        using var stream = File.Open(FileOrFolderLocation, FileMode.Open, FileAccess.Read);
                        using var reader = ExcelReaderFactory.CreateReader(stream);

                        // UseHeaderRow turns the first row of each sheet into the DataTable column
                        // names. AsDataSet loads every sheet in full, but only Tables[0], the
                        // first sheet, feeds the mapping below.
                        var result = reader.AsDataSet(new ExcelDataSetConfiguration
                        {
                            ConfigureDataTable = _ => new ExcelDataTableConfiguration
                            {
                                UseHeaderRow = true
                            }
                        });

                        foreach (DataColumn column in result.Tables[0].Columns)
                        {
                            // Container for each row (header + ComboBox)
                            var container = new StackPanel { Orientation = Orientation.Vertical };

                            // TextBlock for the header
                            var headerTextBlock = new TextBlock
                            {
                                Text = column.ColumnName,
                                Margin = new Thickness(5)
                            };

                            // ComboBox for column selection
                            var columnComboBox = new ComboBox
                            {
                                Margin = new Thickness(5),
                                MinWidth = 100,
                                ItemsSource = databaseColumns,
                                IsEditable = false
                            };

                            // Add header and ComboBox to the container
                            container.Children.Add(headerTextBlock);
                            container.Children.Add(columnComboBox);

                            // Add the container to the parent container
                            CsvHeaderValue.Add(container);
                        }

                        break;
                    }
                    default:
                        CustomDialogService.ShowMessage(
                            "Unsupported file format. Please select a CSV or Excel file.");
                        return;
                }


                // Reached only when header panels were built; the empty-file and
                // unsupported-format paths return before the header checkbox is shown.
                ContainHeaderVisibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private async Task StartImportButtonAsync()
        {
            try
            {
                // Validate column mappings
                var mappings = new Dictionary<string, string>();
                var hasEmailTag = false;
                var useCustomTag = true;
                // Builds a map from file header text to the chosen database column. Panels with no
                // selection are left out, and a repeated header name keeps the last choice.
                foreach (var element in CsvHeaderValue)
                {
                    if (element is not StackPanel panel) continue; // Ensure the item is a StackPanel (header + ComboBox)

                    // Find the TextBlock (header) and ComboBox in the panel
                    var header = panel.Children.OfType<TextBlock>().FirstOrDefault();
                    var comboBox = panel.Children.OfType<ComboBox>().FirstOrDefault();

                    if (header == null || comboBox?.SelectedItem == null) continue;

                    // Extract header and selected item
                    var headerName = header.Text;
                    var selectedItem = comboBox.SelectedItem.ToString();

                    // An exact, case-sensitive match, unlike the email check below.
                    if (selectedItem == "Email_Tag")
                    {
                        hasEmailTag = true;
                    }

                    // Save the mapping
                    mappings[headerName] = selectedItem!;
                }

                // A case-insensitive check, so a mapping to "Email" or "EMAIL" satisfies it; for
                // example, a file with headers Name and Mail passes only if Mail is mapped to an
                // email column.
                if (mappings.Values.Any(x =>
                        x.Equals("email", StringComparison.OrdinalIgnoreCase)) == false)
                {
                    // Notify the user that no mappings were selected
                    CustomDialogService.ShowMessage("Please select a mapping for the email column.");
                    return; // Stop the process
                }


                // Without a mapped Email_Tag column, the tag prompt opens and the method waits
                // here with IsImporting still false. AsyncRelayCommand by default refuses a second
                // run while this one is pending, so Start cannot be re-entered.
                if (!hasEmailTag)
                {
                    AddTag = true;
                    CustomTagVisibility = Visibility.Visible;
                    // Create a task completion source
                    tagCompletionSource = new TaskCompletionSource<bool>();

                    // Wait for the user's response
                    useCustomTag = await tagCompletionSource.Task;

                    AddTag = false; // Close the tagging UI
                    CustomTagVisibility = Visibility.Collapsed;
                }

                // Initialize import state
                IsImporting = true;
                // The counters, the stop flag and the new-email bag are reset before the timer
                // starts and before any worker task can report, so a previous run does not leak
                // into this one.
                BadEmail = 0;
                NewEmailCount = 0;
                Counter = 0;
                TotalEmail = 0;
                StopImport = false;
                newEmailList.Clear();
                LoadInitialContent();
                timerService.StartTimer();

                // A fresh source is created for each run, and the token is copied to a local so
                // the worker lambdas capture the token rather than the field.
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;

                // Process the file and retrieve data
                var fileExtension = Path.GetExtension(FileOrFolderLocation)?.ToLower();
                switch (fileExtension)
                {
                    case ".csv":
                    case ".txt":
                        // Preparation runs off the UI thread with the mapping, the path and
                        // allEmailList, and its return value becomes TotalEmail. The import that
                        // follows uses a Task.Run overload that unwraps the async lambda, so that
                        // await lasts until the database import itself finishes or throws.
                        TotalEmail = await Task.Run(() => importerFunctions.PrepareTextFile(mappings, FileOrFolderLocation,
                            allEmailList, ContainHeader, cancellationToken), cancellationToken);
                        break;
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlsb":
                    case ".xls":
                        TotalEmail = await Task.Run(() => importerFunctions.PrepareExcelFile(mappings, FileOrFolderLocation,
                            allEmailList, ContainHeader, cancellationToken), cancellationToken);
                        break;
                    default:
                        // Returning here skips the import, but the finally block still stops the
                        // timer and clears IsImporting.
                        CustomDialogService.ShowMessage("Unsupported file format. Please select a CSV, Txt or Excel file.");
                        return;
                }

                // Import data with semaphore (handle async operations with cancellation)
                await Task.Run(() => importerFunctions.ImportToDbWithSemaphoreAsync(allEmailList, useCustomTag ? CustomTagTextBox : null, cancellationToken, 100), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Handle cancellation if needed
                CustomDialogService.ShowMessage("Import process was canceled.");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                // Runs on every exit, including the validation returns, cancellation and errors,
                // so IsImporting is always cleared and the dependent commands are re-queried.
                timerService.StopTimer();
                IsImporting = false;
                cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Re-queries the Yes command whenever the tag text changes.
        /// </summary>
        partial void OnCustomTagTextBoxChanged(string? oldValue, string? newValue)
        {
            TagYesButtonCommand.NotifyCanExecuteChanged();
        }

        // Notify the commands whenever FileOrFolderLocation changes
        partial void OnFileOrFolderLocationChanged(string? oldValue, string newValue)
        {
            // FileName receives the full selected path, not just the file name.
            FileName = newValue;
            StartImportCommand.NotifyCanExecuteChanged(); // Trigger command evaluation
        }

        // Notify the commands whenever IsImporting changes
        partial void OnIsImportingChanged(bool oldValue, bool newValue)
        {
            PauseImportCommand.NotifyCanExecuteChanged();
            StopImportCommand.NotifyCanExecuteChanged();
            StartImportCommand.NotifyCanExecuteChanged();
            SelectFileCommand.NotifyCanExecuteChanged();
            SaveNewEmailCommand.NotifyCanExecuteChanged();
            AddColumnToTableCommand.NotifyCanExecuteChanged();
        }

        partial void OnPauseImportChanged(bool oldValue, bool newValue)
        {
            // Runs on every change of PauseImport, including the reset to false in
            // StopImportButton.
            PauseButtonContent = newValue ? "Resume Import" : "Pause Import";
        }
    }
}
