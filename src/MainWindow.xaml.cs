/*
 * Hosts the top menu and keeps its highlight in step with the view model. A lookup maps eight page
 * menu item names to their controls. When the view model raises CurrentMenuItem, the previously
 * highlighted item goes back to the secondary brush and the new item gets the main brush. On load,
 * the first page is loaded and the Database item is highlighted directly. Closing this window
 * closes every other open window, and ChangeUpdateAppVisibility passes the call from App to the
 * view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ultimate_Email_Manager.ViewModels;

namespace Ultimate_Email_Manager
{
    public partial class MainWindow
    {
        /// <summary>
        /// Keys must match the strings the view model stores in CurrentMenuItem; only these eight
        /// resolve, and any other name makes the indexer lookup throw.
        /// </summary>
        private readonly Dictionary<string, MenuItem> menuItems = new Dictionary<string, MenuItem>();
        /// <summary>
        /// Remembers the highlighted item so its brush can be reset when the selection moves.
        /// </summary>
        private MenuItem? currentMenuItem;

        public MainWindow()
        {
            InitializeComponent();

            // Initialize the menu items dictionary
            menuItems["DatabaseMenuItem"] = DatabaseMenuItem;
            menuItems["ImporterMenuItem"] = ImporterMenuItem;
            menuItems["ExporterMenuItem"] = ExporterMenuItem;
            menuItems["SplitterMenuItem"] = SplitterMenuItem;
            menuItems["SorterMenuItem"] = SorterMenuItem;
            menuItems["VerifierMenuItem"] = VerifierMenuItem;
            menuItems["MailerMenuItem"] = MailerMenuItem;
            menuItems["ExtractorMenuItem"] = ExtractorMenuItem;

            DataContext = new MainWindowViewModel();
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Subscribed before Loaded, so a CurrentMenuItem change raised while the first
                // page loads is already handled.
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
            Loaded += OnLoaded;
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentMenuItem" && DataContext is MainWindowViewModel viewModel)
            {
                MenuItem newMenuItem = menuItems[viewModel.CurrentMenuItem!];
                if (currentMenuItem != null)
                {
                    currentMenuItem.Background = (Brush)FindResource("MySecondaryColor");
                }

                currentMenuItem = newMenuItem;
                if (currentMenuItem != null)
                {
                    currentMenuItem.Background = (Brush)FindResource("MyMainColor");
                }
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // The Database item is highlighted here directly and recorded in currentMenuItem,
                // so the first later selection change resets its brush.
                viewModel.LoadFirstPageMenu();

                // First menu should start with the highlight
                if (menuItems.TryGetValue("DatabaseMenuItem", out var DatabaseMenuItem))
                {
                    currentMenuItem = DatabaseMenuItem;
                    currentMenuItem.Background = (Brush)FindResource("MyMainColor");
                }
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            // Close all open windows, except the main one since that is handled from App.Xaml.cs
            foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
            {
                if (window != this)
                {
                    window.Close();
                }
            }
        }

        /// <summary>
        /// Called by App both at startup and from the hourly timer.
        /// </summary>
        public void ChangeUpdateAppVisibility()
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.ChangeUpdateAppVisibility();
            }
        }
    }
}
