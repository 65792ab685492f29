/*
 * Runs the sorter screen. Addresses are loaded into SortedDataItems through the sorter database
 * selector dialog, and StartSorterAsync runs one SorterFunction over every row in parallel, which
 * stores each result. Each worker waits while paused, sorts its address, posts the provider and
 * software to its grid row on the UI thread and raises the counter under a lock. Pause flips a
 * flag that the workers poll, Stop cancels the shared token, and a finally block restores the idle
 * state. The grid is exported as it stands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data;
using System.Windows;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.SorterFunctions;
using Ultimate_Email_Manager.Views.Dialogs;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class SorterViewModel : ObservableObject, ISaveDefaultData, ITimerServiceContract
    {
        /// <summary>
        /// Built with this view model as its contract, so it writes the elapsed time into
        /// ProcessTime. StartSorterAsync starts and stops it, and Pause toggles it.
        /// </summary>
        private readonly TimerService timerService;
        /// <summary>
        /// Guards Counter++, which runs on worker threads, so two workers that finish together each
        /// add their count.
        /// </summary>
        private readonly object counterLock = new();
        /// <summary>
        /// Created for each run and set to null in the finally block, so Stop outside a run does
        /// nothing through its ?. call.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// Rebuilt on each run with that run's token. SortEmailAsync reads it with !, which holds
        /// because it is assigned before any worker starts.
        /// </summary>
        private SorterFunction? sorterFunction;

        [ObservableProperty] private int counter;
        [ObservableProperty] private bool pauseSorter;
        [ObservableProperty] private string pauseButtonContent = "Pause Sorter";
        [ObservableProperty] private string processTime = "0 seconds";
        /// <summary>
        /// The grid's source. Its four columns are added once in the constructor, and
        /// DataTable.Clear in SelectFromDatabasePopUp and ClearSorter removes only rows, so the
        /// columns stay.
        /// </summary>
        [ObservableProperty] private DataTable sortedDataItems = new();
        [ObservableProperty] private bool sorting;
        [ObservableProperty] private int totalEmail;

        public SorterViewModel()
        {
            SortedDataItems.Columns.Add("No", typeof(int));
            SortedDataItems.Columns.Add("Email", typeof(string));
            SortedDataItems.Columns.Add("Provider", typeof(string));
            SortedDataItems.Columns.Add("Software", typeof(string));

            // Loading and clearing are disabled while Sorting. This keeps row positions fixed for
            // the workers, which write their results back by index.
            SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp, CanLoad);
            StartSorterCommand = new AsyncRelayCommand(StartSorterAsync, CanStart);
            // Pause reuses CanStop, so it is enabled only during a run.
            PauseSorterCommand = new RelayCommand(PauseButton, CanStop);
            StopSorterCommand = new RelayCommand(StopButton, CanStop);
            ClearSorterCommand = new RelayCommand(ClearSorter, CanLoad);
            // Export reuses CanStart: it needs the sorter idle and at least one row in the grid.
            SaveToFileCommand = new RelayCommand(ExportEmail, CanStart);

            timerService = new TimerService(this);
        }

        public IRelayCommand SelectFromDatabaseCommand { get; }
        public IAsyncRelayCommand StartSorterCommand { get; }
        public IRelayCommand PauseSorterCommand { get; }
        public IRelayCommand StopSorterCommand { get; }
        public IRelayCommand ClearSorterCommand { get; }
        public IRelayCommand SaveToFileCommand { get; }

        /// <summary>
        /// The sorter keeps no settings between sessions.
        /// </summary>
        public void SaveDefaultData()
        {
        }

        partial void OnPauseSorterChanged(bool value)
        {
            PauseButtonContent = value ? "Resume Sorter" : "Pause Sorter";
        }

        /// <summary>
        /// Refreshes every command's CanExecute, so setting Sorting at the start of a run and in
        /// its finally block is what enables and disables the buttons.
        /// </summary>
        partial void OnSortingChanged(bool value)
        {
            NotifyAppButton();
        }

        private void NotifyAppButton()
        {
            SelectFromDatabaseCommand.NotifyCanExecuteChanged();
            StartSorterCommand.NotifyCanExecuteChanged();
            PauseSorterCommand.NotifyCanExecuteChanged();
            StopSorterCommand.NotifyCanExecuteChanged();
            ClearSorterCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
        }

        private bool CanLoad()
        {
            return !Sorting;
        }

        private bool CanStart()
        {
            return !Sorting && SortedDataItems.Rows.Count > 0;
        }

        private bool CanStop()
        {
            return Sorting;
        }

        private async Task StartSorterAsync()
        {
            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;
                sorterFunction = new SorterFunction(cancellationToken);
                // Read before the run, since the workers must not read the table the UI thread
                // writes to.
                var emails = SortedDataItems.Rows.Cast<DataRow>().Select(row => (string)row["Email"]).ToList();

                Sorting = true;
                Counter = 0;
                timerService.StartTimer();

                // Each index i is both the position in emails and the table row, so i = 0 is the
                // row with No 1. With 8 processors, up to 32 addresses are sorted at once.
                // Cancelling the token ends the loop with OperationCanceledException, which is
                // caught below.
                await Parallel.ForEachAsync(Enumerable.Range(0, emails.Count), new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount * 4,
                    CancellationToken = cancellationToken
                }, async (i, ct) => await SortEmailAsync(i, emails[i], ct));

                CustomDialogService.ShowMessage("Sorting Completed");
            }
            catch (OperationCanceledException)
            {
                CustomDialogService.ShowMessage("Sorting Cancelled");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                // A stop during a pause also ends the pause, so the next run does not wait.
                PauseSorter = false;
                Sorting = false;
                timerService.StopTimer();
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }
        }

        private async Task SortEmailAsync(int index, string email, CancellationToken token)
        {
            // Each worker polls the flag every 500 ms. The delay takes the token, so a Stop during
            // a pause throws at once instead of waiting for a resume.
            while (PauseSorter)
            {
                await Task.Delay(500, token);
            }

            // Checked again after any pause, so a worker that was waiting does not begin a sort
            // after Stop.
            token.ThrowIfCancellationRequested();

            var (provider, software) = await sorterFunction!.ProcessEmailAsync(email);

            // The write is posted to the UI thread because the table is bound to the grid. The
            // discard means the worker moves on without waiting for the write.
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SortedDataItems.Rows[index]["Provider"] = provider;
                SortedDataItems.Rows[index]["Software"] = software;
            });

            lock (counterLock)
            {
                Counter++;
            }
        }

        private void SelectFromDatabasePopUp()
        {
            try
            {
                SorterDatabaseSelector selector = new();
                if (selector.ShowDialog() != true) return;

                // Replaces the earlier list, but only after the dialog returned true; a cancelled
                // dialog leaves the grid as it was.
                SortedDataItems.Clear();
                foreach (DataRow row in selector.Emails.Rows)
                {
                    // No is numbered from 1 using the current row count, so the first row gets 1
                    // and the second 2. Provider and Software start empty for a run to fill. Rows
                    // are copied as they come, with no check for blank addresses.
                    SortedDataItems.Rows.Add(SortedDataItems.Rows.Count + 1, row["Email"], string.Empty, string.Empty);
                }

                // Counter and the time text restart, so progress begins from zero against the new
                // total.
                TotalEmail = SortedDataItems.Rows.Count;
                Counter = 0;
                ProcessTime = "0 seconds";
                // Called directly because nothing here changes Sorting, while CanStart and the
                // export button depend on the row count.
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void PauseButton()
        {
            PauseSorter = !PauseSorter;
            // Toggled with the flag so the elapsed time leaves out the paused time.
            timerService.ToggleTimer();
        }

        private void StopButton()
        {
            // Only cancels the token. The timer stop, pause reset and message all come from
            // StartSorterAsync's catch and finally blocks once the workers unwind.
            cancellationTokenSource?.Cancel();
        }

        private void ClearSorter()
        {
            SortedDataItems.Clear();
            // The same button refresh as after loading: with no rows, Start and export become
            // disabled.
            TotalEmail = 0;
            Counter = 0;
            NotifyAppButton();
        }

        private void ExportEmail()
        {
            try
            {
                FileAndFolderService.ExportDataTable(SortedDataItems);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }
}
