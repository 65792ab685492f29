/*
 * Hosts a settings window that shows one of four settings pages in a frame, chosen by the string
 * picked in a side list. The pages are built once and kept in fields, so moving away from a page
 * and back shows the same instance with whatever it already holds. The general page is put in the
 * frame on load because the list starts with nothing selected.
 */
using System.Windows;
using System.Windows.Controls;
using Ultimate_Email_Manager.Views.SettingsPages;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class GeneralSettings
    {
        private readonly GeneralSettingsPage generalSettingsPage;
        private readonly MailerSettingsPage mailerSettingsPage;
        private readonly ProxySettingsPage proxySettingsPage;
        private readonly VerifierSettingsPage verifierSettingsPage;

        public GeneralSettings()
        {
            InitializeComponent();
            generalSettingsPage = new GeneralSettingsPage();
            verifierSettingsPage = new VerifierSettingsPage();
            mailerSettingsPage = new MailerSettingsPage();
            proxySettingsPage = new ProxySettingsPage();

            Loaded += GeneralSettings_Loaded;
        }

        private void GeneralSettings_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Content = generalSettingsPage;
        }

        private void SettingsMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list items are plain strings, so the cast holds. Clearing the selection gives
            // null, which matches no case and leaves the current page showing; picking "Mailer
            // Settings" puts mailerSettingsPage in the frame.
            var select = (string)SettingsMenu.SelectedItem;

            if (SettingsFrame != null)
            {
                switch (select)
                {
                    case "General Settings":
                        SettingsFrame.Content = generalSettingsPage;
                        break;
                    case "Verifier Settings":
                        SettingsFrame.Content = verifierSettingsPage;
                        break;
                    case "Mailer Settings":
                        SettingsFrame.Content = mailerSettingsPage;
                        break;
                    case "Proxy Settings":
                        SettingsFrame.Content = proxySettingsPage;
                        break;
                }
            }
        }
    }
}
