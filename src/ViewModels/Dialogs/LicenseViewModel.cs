/*
 * Drives the licence dialog: the user types a key or fetches a trial key, validates it, and on
 * success the key is written to a "license" file in the app data folder and the window closes.
 * LicenseResult starts as Cancelled and changes only in ValidateButtonAsync, so a caller that
 * reads it after the window closes learns how the dialog ended. The Validate command is enabled
 * only while the key has non-blank text. The generated OnLicenseKeyChanged hook re-queries that
 * state on every key change, including when a trial key is filled in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.LicenseFunctions;

namespace Ultimate_Email_Manager.ViewModels.Dialogs
{
    internal partial class LicenseViewModel : ObservableObject
    {
        private readonly Window window;
        private readonly CustomDialogService customDialogService = new();

        [ObservableProperty]
        private string licenseKey = string.Empty;

        public LicenseViewModel(Window window)
        {
            this.window = window;
            ValidateButtonCommand = new AsyncRelayCommand(ValidateButtonAsync, CanValidate);
            BuyLicenseButtonCommand = new RelayCommand(BuyLicenseButton);
            TrialButtonCommand = new AsyncRelayCommand(TrialButtonAsync);
            // Stays the result when the window is closed in any way other than a successful
            // validation.
            LicenseResult = LicenseDialogResult.Cancelled;
        }

        public ICommand BuyLicenseButtonCommand { get; }

        public LicenseDialogResult LicenseResult { get; private set; }
        public ICommand TrialButtonCommand { get; }
        public ICommand ValidateButtonCommand { get; }

        private static void BuyLicenseButton()
        {
            const string url = "https://store.example/item/license-purchase";
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser; the dialog stays open.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private bool CanValidate()
        {
            Console.WriteLine("CanValidate");
            return !string.IsNullOrWhiteSpace(LicenseKey);
        }

        /// <summary>
        /// Without this call the button would keep the enabled state from its first query, since
        /// AsyncRelayCommand does not watch LicenseKey by itself.
        /// </summary>
        partial void OnLicenseKeyChanged(string oldValue, string newValue)
        {
            ((AsyncRelayCommand)ValidateButtonCommand).NotifyCanExecuteChanged();
        }

        private static void SaveLicenseKeyToFile(string licenseKey)
        {
            try
            {
                string filePath = Path.Combine(StorageFolder.AppdataFolder, "license");

                // The file ends up holding only the newest key, followed by a line break.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                using (var writer = new StreamWriter(filePath))
                {
                    writer.WriteLine(licenseKey);
                }
            }
            catch (Exception ex)
            {
                // Write errors are logged and not rethrown, so ValidateButtonAsync still sets
                // Valid and closes the window even when the key was not stored.
                ErrorLogger.LogError(ex);
            }
        }

        private async Task TrialButtonAsync()
        {
            string trialKey = await ValidateLicense.GetTrialLicenseKeyAsync();
            if (!string.IsNullOrEmpty(trialKey))
            {
                // Setting the key raises OnLicenseKeyChanged, which enables Validate; the trial
                // key is neither validated nor saved until the user presses that button.
                LicenseKey = trialKey;
            }
            else
            {
                ErrorLogger.KnownError("Failed to generate a trial license.");
            }
        }

        private async Task ValidateButtonAsync()
        {
            if (await ValidateLicense.ValidateLicenseKeyAsync(LicenseKey))
            {
                SaveLicenseKeyToFile(LicenseKey);
                LicenseResult = LicenseDialogResult.Valid;
                window.Close();
            }
            else
            {
                // The window stays open on an invalid key, so the user can correct it and try
                // again.
                LicenseResult = LicenseDialogResult.Invalid;
            }
        }
    }
}
