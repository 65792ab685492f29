/*
 * Code-behind for a settings page that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Ultimate_Email_Manager.Views.SettingsPages
{
    public partial class VerifierSettingsPage : Page
    {
        public VerifierSettingsPage()
        {
            InitializeComponent();
        }
    }
}
