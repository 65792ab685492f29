/*
 * Drives the main window's menu. Each page command builds its page once, on the first click, keeps
 * it, shows it through CurrentPage (MainFrame's content) and stores the menu item's name in
 * CurrentMenuItem, which MainWindow uses to move the highlight. Settings opens the settings window,
 * Save Settings saves the settings of every page built so far, Refresh reloads the Database page,
 * Help opens the help page in the default browser, and Update App, collapsed until
 * ChangeUpdateAppVisibility shows it, opens the update notice with what the update check found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Views.Dialogs;
using Ultimate_Email_Manager.Views.Pages;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// The pages built so far, keyed by their menu item's name.
        /// </summary>
        private readonly Dictionary<string, Page> pages = new();

        /// <summary>
        /// One of the eight names MainWindow maps to its page menu items.
        /// </summary>
        [ObservableProperty] private string? currentMenuItem;
        [ObservableProperty] private Page? currentPage;
        [ObservableProperty] private Visibility updateAppVisibility = Visibility.Collapsed;

        public MainWindowViewModel()
        {
            DatabaseCommand = new RelayCommand(() => ShowPage("DatabaseMenuItem", () => new Database()));
            ImporterCommand = new RelayCommand(() => ShowPage("ImporterMenuItem", () => new Importer()));
            ExporterCommand = new RelayCommand(() => ShowPage("ExporterMenuItem", () => new Exporter()));
            SplitterCommand = new RelayCommand(() => ShowPage("SplitterMenuItem", () => new Splitter()));
            SorterCommand = new RelayCommand(() => ShowPage("SorterMenuItem", () => new Sorter()));
            VerifierCommand = new RelayCommand(() => ShowPage("VerifierMenuItem", () => new Verifier()));
            MailerCommand = new RelayCommand(() => ShowPage("MailerMenuItem", () => new Mailer()));
            ExtractorCommand = new RelayCommand(() => ShowPage("ExtractorMenuItem", () => new Extractor()));
            HelpCommand = new RelayCommand(OpenHelp);
            SettingsCommand = new RelayCommand(OpenSettings);
            RefreshCommand = new RelayCommand(RefreshDatabase);
            SaveSettingsCommand = new RelayCommand(SaveSettings);
            UpdateAppCommand = new RelayCommand(OpenUpdateNotification);
        }

        public IRelayCommand DatabaseCommand { get; }
        public IRelayCommand ImporterCommand { get; }
        public IRelayCommand ExporterCommand { get; }
        public IRelayCommand SplitterCommand { get; }
        public IRelayCommand SorterCommand { get; }
        public IRelayCommand VerifierCommand { get; }
        public IRelayCommand MailerCommand { get; }
        public IRelayCommand ExtractorCommand { get; }
        public IRelayCommand HelpCommand { get; }
        public IRelayCommand SettingsCommand { get; }
        public IRelayCommand RefreshCommand { get; }
        public IRelayCommand SaveSettingsCommand { get; }
        public IRelayCommand UpdateAppCommand { get; }

        public void LoadFirstPageMenu() => DatabaseCommand.Execute(null);

        public void ChangeUpdateAppVisibility() => UpdateAppVisibility = Visibility.Visible;

        private void ShowPage(string menuItem, Func<Page> createPage)
        {
            try
            {
                if (!pages.TryGetValue(menuItem, out Page? page))
                {
                    page = createPage();
                    pages[menuItem] = page;
                }

                CurrentPage = page;
                CurrentMenuItem = menuItem;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private static void OpenHelp()
        {
            try
            {
                // Opened the same way as the licence dialog's store page: the shell hands the
                // address to the default browser.
                Process.Start(new ProcessStartInfo { FileName = "https://store.example/help", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private static void OpenSettings()
        {
            try
            {
                new GeneralSettings().ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void RefreshDatabase()
        {
            try
            {
                // The Database page is built by LoadFirstPageMenu when the window loads.
                if (pages.TryGetValue("DatabaseMenuItem", out Page? page))
                {
                    ((Database)page).RefreshTotalEmailCounter();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void SaveSettings()
        {
            try
            {
                foreach (Page page in pages.Values)
                {
                    // The Extractor page keeps one view model per tab rather than its own.
                    IEnumerable<object> dataContexts = page is Extractor extractor
                        ? extractor.ExtractorTabs.Items.OfType<TabItem>().Select(tab => tab.DataContext)
                        : [page.DataContext];

                    foreach (ISaveDefaultData viewModel in dataContexts.OfType<ISaveDefaultData>())
                    {
                        viewModel.SaveDefaultData();
                    }
                }

                CustomDialogService.ShowMessage("Settings saved.");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private static void OpenUpdateNotification()
        {
            try
            {
                new UpdateNotification(CheckForUpdate.NewVersion, CheckForUpdate.UpdateUrl).ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }
}
