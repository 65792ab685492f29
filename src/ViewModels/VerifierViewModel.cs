/*
 * Runs the verifier screen. An email list is loaded into VerifiedDataItems from a CSV file or a
 * database selector dialog, and StartVerifierAsync then runs one VerifierFunction over every index
 * in parallel. Each worker waits while paused, verifies its address, writes the result to the
 * database, posts the grid update to the UI thread and raises the shared counters under a lock.
 * Pause flips a flag that the workers poll, Stop cancels the shared token, and a finally block
 * restores the idle state. The verification level, domain word list and repair flag persist
 * between sessions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.VerifierFunctions;
using Ultimate_Email_Manager.Views.Dialogs;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using Ultimate_Email_Manager.Models.VerifierModels;
using Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class VerifierViewModel : ObservableObject, IVerifierServiceContract, ITimerServiceContract, ISaveDefaultData
    {
        private readonly CustomDialogService customDialogService = new CustomDialogService();
        private readonly FileAndFolderService fileAndFolderService = new FileAndFolderService();
        private readonly TimerService timerService;
        /// <summary>
        /// Serves only as the lock object in UpdateCounters, so parallel workers update the
        /// counters one at a time.
        /// </summary>
        private readonly ConcurrentBag<(string, int, string)> countersLock = [];
        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new SaveToDatabaseHelper();

        [ObservableProperty] private bool checkSpamTrap;
        [ObservableProperty] private int counter;
        [ObservableProperty] private string fileOrFolderLocation = string.Empty;
        [ObservableProperty] private int invalidEmail;
        [ObservableProperty] private bool pauseVerifier;
        [ObservableProperty] private string pauseButtonContent = "Pause Verifier";
        [ObservableProperty] private string processTime = "0 seconds";
        [ObservableProperty] private bool repairEmailCheckBox;
        [ObservableProperty] private string saveFolderLocation = string.Empty;
        [ObservableProperty] private string selectedVerificationLevel = "Simple";
        [ObservableProperty] private Visibility settingsPopupVisibility = Visibility.Collapsed;
        [ObservableProperty] private bool stopVerifier;

        private CancellationTokenSource? cancellationTokenSource;
        private SmtpSettings smtpSettings = new SmtpSettings();
        private ImapSettings imapSettings = new ImapSettings();
        [ObservableProperty] private int totalEmail;
        [ObservableProperty] private List<string> validDomainName = [];

        /// <summary>
        /// Newline-separated default entries; UpdateValidDomainNameList splits them into
        /// ValidDomainName at the start of each run.
        /// </summary>
        [ObservableProperty]
        private string validDomainNameWord = "@hotmail\r\n@outlook\r\n@live\r\n@msn\r\n@office365\r\n@yahoo\r\n@gmail\r\n@163\r\n@126\r\n@1and1\r\n@263\r\n@aliyun\r\n@aol\r\n@att\r\n@earthlink\r\n@gmx\r\nhinet.net\r\n@icloud.com\r\n@pacifier.com\r\n@mail.ru\r\n@mweb\r\n@naver\r\n@protonmail.com\r\nqq.com\r\n@rediffmail.com\r\ncharter.net\r\n@sina\r\n@yandex";

        private VerifierFunction? verifierFunction;
        [ObservableProperty] private int validEmail;
        [ObservableProperty] private ObservableCollection<string> verificationLevels = ["Domain", "Simple", "Advance"];
        [ObservableProperty] private ObservableCollection<VerifierModel> verifiedDataItems = [];
        [ObservableProperty] private bool verifierSettingSet;
        [ObservableProperty] private bool verifying;

        public VerifierViewModel()
        {
            SelectFileCommand = new RelayCommand(SelectFile, CanChangeList);
            SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp, CanChangeList);
            StartVerifierCommand = new AsyncRelayCommand(StartVerifierAsync, CanStart);
            PauseVerifierCommand = new RelayCommand(PauseButton, CanPause);
            StopVerifierCommand = new RelayCommand(StopButton, CanStop);
            ClearVerifierCommand = new RelayCommand(ClearVerifier, CanChangeList);
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
            SettingsPopupCommand = new RelayCommand(SettingsPopup);

            // The timer takes this view model through its contract interface.
            timerService = new TimerService(this);
            // Runs last, so a restored "Advance" level also shows the settings popup through
            // OnSelectedVerificationLevelChanged.
            LoadDefaultData();
        }

        public void SaveDefaultData()
        {
            UserSaveDataService.SaveUserData("verifierSelectedVerificationLevelValue", SelectedVerificationLevel);
            UserSaveDataService.SaveUserData("verifierValidDomainNameWordValue", ValidDomainNameWord);
            // Stored as "True" or "False"; LoadDefaultData compares against "True" to read it
            // back.
            UserSaveDataService.SaveUserData("verifierRepairEmailCheckBoxValue", RepairEmailCheckBox.ToString());
        }

        public IRelayCommand SelectFileCommand { get; }
        public IRelayCommand SelectFromDatabaseCommand { get; }
        public IAsyncRelayCommand StartVerifierCommand { get; }
        public IRelayCommand PauseVerifierCommand { get; }
        public IRelayCommand StopVerifierCommand { get; }
        public IRelayCommand ClearVerifierCommand { get; }
        public IRelayCommand SaveToFileCommand { get; }
        public IRelayCommand SettingsPopupCommand { get; }

        partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
        {
            NotifyAppButton();
        }

        partial void OnPauseVerifierChanged(bool oldValue, bool newValue)
        {
            PauseButtonContent = newValue ? "Resume Verifier" : "Pause Verifier";
            NotifyAppButton();
        }

        partial void OnSelectedVerificationLevelChanged(string oldValue, string newValue)
        {
            // The SMTP and IMAP settings are only needed, and only shown, for the "Advance" level.
            SettingsPopupVisibility = newValue == "Advance" ? Visibility.Visible : Visibility.Collapsed;
        }

        partial void OnVerifyingChanged(bool oldValue, bool newValue)
        {
            NotifyAppButton();
        }

        /// <summary>
        /// The CanExecute checks depend on Verifying and the item count, which the commands do not
        /// watch, so every state change must call this to refresh the buttons.
        /// </summary>
        private void NotifyAppButton()
        {
            SelectFileCommand.NotifyCanExecuteChanged();
            SelectFromDatabaseCommand.NotifyCanExecuteChanged();
            ClearVerifierCommand.NotifyCanExecuteChanged();
            StartVerifierCommand.NotifyCanExecuteChanged();
            PauseVerifierCommand.NotifyCanExecuteChanged();
            StopVerifierCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
        }

        private bool CanStart()
        {
            return VerifiedDataItems.Count > 0 && !Verifying;
        }

        private bool CanSave()
        {
            return !Verifying && VerifiedDataItems.Count > 0;
        }

        /// <summary>
        /// The workers index the list, so it is not loaded or cleared while they run.
        /// </summary>
        private bool CanChangeList()
        {
            return !Verifying;
        }

        private bool CanStop()
        {
            return Verifying;
        }

        private bool CanPause()
        {
            return Verifying;
        }

        private async Task StartVerifierAsync()
        {
            try
            {
                // Cancels any earlier run's token before it is replaced, so an older loop cannot
                // keep the new token's slot.
                cancellationTokenSource?.Cancel();
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;

                if (SelectedVerificationLevel == "Advance")
                {
                    // Advance needs a server, username, password and a positive port for both IMAP
                    // and SMTP. If any is missing, the method returns before Verifying is set, and
                    // the finally block still runs.
                    if (string.IsNullOrWhiteSpace(imapSettings.Server) || string.IsNullOrWhiteSpace(smtpSettings.Server) ||
                        string.IsNullOrWhiteSpace(imapSettings.Username) || string.IsNullOrWhiteSpace(smtpSettings.Username) ||
                        string.IsNullOrWhiteSpace(imapSettings.Password) || string.IsNullOrWhiteSpace(smtpSettings.Password) ||
                        imapSettings.Port <= 0 || smtpSettings.Port <= 0)
                    {
                        CustomDialogService.ShowMessage("Configure the setting for Advance Verification");
                        return;
                    }

                    verifierFunction = new VerifierFunction(this, cancellationToken, ValidDomainName, SelectedVerificationLevel, smtpSettings, imapSettings);
                }
                else
                {
                    verifierFunction = new VerifierFunction(this, cancellationToken, ValidDomainName, SelectedVerificationLevel);
                }

                Verifying = true;
                NotifyAppButton();
                timerService.StartTimer();
                // Rebuilt in place from the current text box value so that edits made since the
                // last run take effect.
                UpdateValidDomainNameList();

                // Caps the workers at four per processor and never more than the email count, e.g.
                // 8 processors with 500 emails gives min(32, 500) = 32, and 10 emails gives 10.
                var maxThreads = Math.Min(Environment.ProcessorCount * 4, TotalEmail);
                Counter = 0;
                ValidEmail = 0;
                InvalidEmail = 0;
                if (VerifiedDataItems.Count > 0)
                {
                    // Each index from 0 to TotalEmail - 1 is handed to one worker. Cancelling the
                    // token stops new indexes from being scheduled and surfaces as
                    // OperationCanceledException.
                    await Parallel.ForEachAsync(Enumerable.Range(0, TotalEmail), new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxThreads,
                        CancellationToken = cancellationToken
                    }, async (i, ct) => await ProcessEmailAsync(i, ct));
                }

                CustomDialogService.ShowMessage("Verifying Completed");
            }
            catch (OperationCanceledException)
            {
                // Reached when Stop cancels the token, either through Parallel.ForEachAsync or
                // through a worker's ThrowIfCancellationRequested or Task.Delay.
                CustomDialogService.ShowMessage("Verifying Cancelled");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                // Always restores the idle state, whatever way the run ended, and releases the
                // token source so Stop has nothing left to cancel.
                // A stop during a pause also ends the pause, so the next run does not wait.
                PauseVerifier = false;
                Verifying = false;
                NotifyAppButton();
                timerService.StopTimer();
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }
        }

        private async Task ProcessEmailAsync(int index, CancellationToken token)
        {
            // Polls every 500 ms while paused. Task.Delay uses the token, so stopping during a
            // pause ends the wait at once.
            while (PauseVerifier)
            {
                await Task.Delay(500, token);
            }

            // Checked again after a pause, so a worker that was waiting does not start a new
            // address once Stop is pressed.
            token.ThrowIfCancellationRequested();

            var email = VerifiedDataItems[index].Email;
            var (statusCode, emailServer, verifierResponses) = await verifierFunction!.ProcessEmailAsync(email);

            // A code from DomainValid (6) up counts as Valid: 6 gives "Valid", 5 gives "Invalid". The
            // same threshold is used in UpdateVerificationResults and UpdateCounters.
            saveToDatabaseHelper.InsertIntoVerifierData(email,
                statusCode,
                statusCode >= VerifierFunction.DomainValid ? "Valid" : "Invalid",
                emailServer,
                verifierResponses);

            // The grid collection belongs to the UI thread, so the change is posted to the
            // dispatcher. It is not awaited, so the worker moves on without waiting for the UI.
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateVerificationResults(index, email, statusCode, emailServer, verifierResponses);
            });

            UpdateCounters(statusCode);
        }

        private void UpdateVerificationResults(int index, string email, int statusCode, string server, string verifierResponses)
        {
            // The row at the worker's index is updated, so a repeated address updates each of its
            // rows. A new row numbered index + 1 is added only when that row is not this address.
            var existingItem = VerifiedDataItems.ElementAtOrDefault(index) is { } item && item.Email == email ? item : null;
            if (existingItem != null)
            {
                existingItem.VerifierCode = statusCode;
                existingItem.VerifierValidity = statusCode >= VerifierFunction.DomainValid ? "Valid" : "Invalid";
                existingItem.VerifierServer = server;
                existingItem.VerifierResponses = verifierResponses;
            }
            else
            {
                VerifiedDataItems.Add(new VerifierModel
                {
                    No = index + 1,
                    Email = email,
                    VerifierCode = statusCode,
                    VerifierResponses = verifierResponses,
                    VerifierValidity = statusCode >= VerifierFunction.DomainValid ? "Valid" : "Invalid",
                    VerifierServer = server
                });
            }
        }

        /// <summary>
        /// Runs on worker threads; the lock keeps concurrent increments of Counter and the valid
        /// and invalid totals from being lost.
        /// </summary>
        private void UpdateCounters(int statusCode)
        {
            lock (countersLock)
            {
                Counter++;
                if (statusCode >= VerifierFunction.DomainValid) ValidEmail++;
                else InvalidEmail++;
            }
        }

        private void SelectFile()
        {
            try
            {
                FileOrFolderLocation = fileAndFolderService.AllFileSelector();
                // An empty path means the picker was cancelled, and the current list is kept.
                if (string.IsNullOrWhiteSpace(FileOrFolderLocation)) return;
                VerifiedDataItems.Clear();
                TotalEmail = 0;

                using var reader = new StreamReader(FileOrFolderLocation);
                using var csvReader = new CsvHelper.CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, false);
                // The first record is always treated as the header, so the addresses start on the
                // second line.
                csvReader.Read();
                csvReader.ReadHeader();
                // Takes the first column whose name contains "email" in any case, e.g. header
                // "Name,EmailAddress" gives index 1.
                var emailIndex = Array.FindIndex(csvReader.Context.Reader?.HeaderRecord!, column => column.ToLower().Contains("email"));

                if (emailIndex == -1)
                {
                    // With no email column, a multi-column file is rejected. A single-column file
                    // continues, and every row then uses field 0.
                    if (csvReader.Parser.Record?.Length > 1)
                    {
                        CustomDialogService.ShowMessage("Email column not found in the CSV file.");
                        return;
                    }
                }
                int i = 1;
                while (csvReader.Read())
                {
                    // Rows with one field use field 0 and all others use the found column, so a
                    // one-field row in a multi-column file still loads.
                    var email = csvReader.Parser.Record?.Length == 1 ? csvReader.GetField<string>(0) : csvReader.GetField<string>(emailIndex);
                    VerifiedDataItems.Add(new VerifierModel
                    {
                        No = i++,
                        Email = email,
                        VerifierCode = 0,
                        VerifierValidity = "Pending",
                        VerifierServer = "Unknown",
                        VerifierResponses = ""
                    });
                    // TotalEmail tracks the rows added, and StartVerifierAsync uses it as the index
                    // range.
                    TotalEmail++;
                }

                ProcessTime = "0 seconds";
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.KnownErrorAndLogError("An error occurred while reading the file", ex);
            }
        }

        private void SelectFromDatabasePopUp()
        {
            try
            {
                TotalEmail = 0;
                // The list is emptied before the dialog opens, so cancelling the dialog leaves no
                // emails loaded.
                VerifiedDataItems.Clear();
                VerifierDatabaseSelector selector = new();

                if (selector.ShowDialog() != true) return;

                var emailTable = selector.Emails;

                if (emailTable.Rows.Count == 0)
                {
                    CustomDialogService.ShowMessage("No emails found in the specified range.");
                    return;
                }

                int i = 1;
                foreach (DataRow row in emailTable.Rows)
                {
                    // The table must have an "Email" column. Blank values are skipped, and
                    // numbering counts only the rows kept.
                    var email = row["Email"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        VerifiedDataItems.Add(new VerifierModel
                        {
                            No = i++,
                            Email = email,
                            VerifierCode = 0,
                            VerifierValidity = "Pending",
                            VerifierServer = "Unknown",
                            VerifierResponses = ""
                        });
                    }
                }

                // Taken from the kept rows, so skipped blanks do not widen the index range used by
                // StartVerifierAsync.
                TotalEmail = VerifiedDataItems.Count;
                ProcessTime = "0 seconds";
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void PauseButton()
        {
            try
            {
                // Workers poll this flag in ProcessEmailAsync, and its change handler swaps the
                // button caption.
                PauseVerifier = !PauseVerifier;
                // Toggled with the flag so the elapsed time excludes paused periods.
                timerService.ToggleTimer();
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void StopButton()
        {
            StopVerifier = true;
            // StartVerifierAsync catches the resulting cancellation and resets Verifying and the
            // buttons in its finally block.
            cancellationTokenSource?.Cancel();
            timerService.StopTimer();
            NotifyAppButton();
        }

        private void ClearVerifier()
        {
            // Only the list is cleared; the counters and TotalEmail keep their values until the
            // next load or run.
            VerifiedDataItems.Clear();
            NotifyAppButton();
        }

        private async Task ExportEmail()
        {
            try
            {
                DataTable dataTable = new DataTable();

                dataTable.Columns.Add("No", typeof(int));
                dataTable.Columns.Add("Email", typeof(string));
                // The code column is typed as string, so the integer VerifierCode is stored in its
                // text form. VerifierResponses is not exported.
                dataTable.Columns.Add("VerifierCode", typeof(string));
                dataTable.Columns.Add("VerifierValidity", typeof(string));
                dataTable.Columns.Add("VerifierServer", typeof(string));

                foreach (var item in VerifiedDataItems)
                {
                    var row = dataTable.NewRow();
                    row["No"] = item.No;
                    row["Email"] = item.Email ?? string.Empty;
                    row["VerifierCode"] = item.VerifierCode;
                    row["VerifierValidity"] = item.VerifierValidity ?? string.Empty;
                    row["VerifierServer"] = item.VerifierServer ?? string.Empty;
                    dataTable.Rows.Add(row);
                }

                // The table is handed to the static export routine, which chooses the destination.
                FileAndFolderService.ExportDataTable(dataTable);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void SettingsPopup()
        {
            VerifierSettings verifierSettings = new();
            // The stored settings change only when the dialog is confirmed; a cancel keeps the
            // previous SMTP and IMAP values.
            if (verifierSettings.ShowDialog() != true) return;
            smtpSettings = verifierSettings.CurrentSmtpSettings;
            imapSettings = verifierSettings.CurrentImapSettings;
        }

        private void UpdateValidDomainNameList()
        {
            // Cleared and refilled rather than replaced, so the same list instance passed to
            // VerifierFunction sees the new entries.
            ValidDomainName.Clear();
            // Splitting on both '\r' and '\n' and dropping empties handles CRLF and LF text. Each
            // entry is trimmed, and a null text yields an empty list.
            var lines = ValidDomainNameWord?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                       .Select(line => line.Trim()) ?? [];

            foreach (var line in lines)
            {
                ValidDomainName.Add(line);
            }
            // Raised by hand because changing the list in place does not go through the generated
            // property setter.
            OnPropertyChanged(nameof(ValidDomainName));
        }

        private void LoadDefaultData()
        {
            // A stored value replaces the default only when one exists; otherwise the field
            // initializer value stays.
            SelectedVerificationLevel = UserSaveDataService.RetrieveUserData("verifierSelectedVerificationLevelValue") ?? SelectedVerificationLevel;
            ValidDomainNameWord = UserSaveDataService.RetrieveUserData("verifierValidDomainNameWordValue") ?? ValidDomainNameWord;
            RepairEmailCheckBox = UserSaveDataService.RetrieveUserData("verifierRepairEmailCheckBoxValue") == "True";
        }
    }
}
