/*
 * Handles application startup and the hourly background checks. Startup registers code-page
 * encodings, sets up the per-user data folder and the SQLite connection string, and creates the
 * database, then moves the older single database from Documents into the shards when there is
 * one. It then lets the main window appear only if the licence file passes or the licence
 * dialog ends with a valid result; otherwise the app shuts down. After a valid licence it checks
 * for an update, starts an hourly timer that re-checks the licence and updates, and shows the
 * window. The mainWindow field is shared by startup and the timer ticks, and both call
 * ChangeUpdateAppVisibility on it, so it must be created before either check runs.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.LicenseFunctions;
using Ultimate_Email_Manager.ViewModels.Dialogs;
using Ultimate_Email_Manager.Views.Dialogs;


namespace Ultimate_Email_Manager
{
    public partial class App : Application
    {
        /// <summary>
        /// One update checker shared by the startup check and every timer tick.
        /// </summary>
        private static readonly CheckForUpdate checkForUpdate = new CheckForUpdate();
        private DispatcherTimer? checkTimer;
        private MainWindow? mainWindow;

        /// <summary>
        /// Any exception from the steps below, including the one Initializer rethrows, is logged
        /// here, and the app shuts down, since no window is left to close it.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Register Encoding Provider for non-Unicode encodings
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                Initializer();        // synchronous part
                try
                {
                    // The older single database in Documents, when there is one, moves into the
                    // shards before anything reads them.
                    await ManageDatabase.MoveOlderDatabaseToShards();
                }
                catch (Exception ex)
                {
                    // A failed move is only logged; the older database stays for the next start.
                    ErrorLogger.LogError(ex);
                }
                // The window is created before the licence check so the update check has a target,
                // but it is shown only after the licence passes.
                mainWindow = new MainWindow();

                if (await ShowMainWindowAsync())
                {
                    // The update check runs before Show, so the update menu state is already set
                    // when the window first appears.
                    await StartAutoUpdateAsync();
                    SetupCheckTimer();
                    mainWindow.Show();
                }
                else
                {
                    // Reached when the licence file fails and the dialog does not report Valid, or
                    // when the licence check threw and returned false.
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                Shutdown();
            }
        }

        #region Async methods from Application_Startup
        /// <summary>
        /// A failed update check is only logged, so startup still goes on to the timer and the
        /// window.
        /// </summary>
        private async Task StartAutoUpdateAsync()
        {
            try
            {
                if (await checkForUpdate.CheckForUpdatesAsync())
                {
                    mainWindow!.ChangeUpdateAppVisibility();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private static void Initializer()
        {

            try
            {
                // A default folder under the roaming application-data directory is built only when
                // no folder is set yet.
                if (StorageFolder.AppdataFolder == null)
                {
                    string appDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Ultimate Email Manager");
                    try
                    {
                        Directory.CreateDirectory(appDataFolder);
                        StorageFolder.AppdataFolder = appDataFolder;
                        ErrorLogger.CheckLogFileSize();
                    }
                    catch
                    {
                        // If creation fails, AppdataFolder stays null, so Path.Combine below
                        // throws and the outer catch reports it as an initialization error.
                        ErrorLogger.LogErrorAndShowError("Failed to create document folder.");
                    }
                }

                string databaseFilePath = Path.Combine(StorageFolder.AppdataFolder!, "email_database_1.db");
                DatabaseConnection.FirstConnectionString = "Data Source=" + databaseFilePath + ";Version=3;Pooling=True;";

                // Call other synchronous DB methods
                CreateDatabase.InitializeDatabase();

            }
            catch (Exception ex)
            {
                // Show a user-friendly error and log it
                ErrorLogger.KnownErrorAndLogError("Error during database initialization", ex);
                // Rethrown so Application_Startup stops before any licence check or window.
                throw;
            }
        }

        private static async Task<bool> ShowMainWindowAsync()
        {
            try
            {
                // A valid licence file skips the dialog entirely.
                if (await ValidateLicense.CheckLicenseFileAsync())
                {
                    return true;
                }
                else
                {
                    License licenseWindow = new License();
                    LicenseViewModel licenseViewModel = new LicenseViewModel(licenseWindow);
                    licenseWindow.DataContext = licenseViewModel;
                    // ShowDialog blocks until the licence window closes, so LicenseResult is final
                    // when it is read.
                    licenseWindow.ShowDialog();

                    return licenseViewModel.LicenseResult == LicenseDialogResult.Valid;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return false;
            }
        }
        #endregion

        private void SetupCheckTimer()
        {
            try
            {
                checkTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(60)  // Check every hour
                };
                // Tick fires on the UI thread, so the MessageBox and Shutdown calls in the handler
                // run on the dispatcher.
                checkTimer.Tick += async (sender, e) => await PerformPeriodicChecksAsync();
                checkTimer.Start();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private async Task PerformPeriodicChecksAsync()
        {
            try
            {
                // The licence is checked first; if it fails the app shuts down and the update
                // check is skipped.
                if (!await ValidateLicense.CheckLicenseFileAsync())
                {
                    MessageBox.Show("Your license has expired. Please renew to continue using the application."
                        , "License Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown();
                    return;
                }
                if (await checkForUpdate.CheckForUpdatesAsync())
                {
                    mainWindow!.ChangeUpdateAppVisibility();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Stopping the timer keeps a tick from running after exit has begun.
            checkTimer?.Stop();
            base.OnExit(e);
        }
    }
}
