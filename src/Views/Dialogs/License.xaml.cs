/*
 * Builds the licence key window and makes a LicenseViewModel, given this window, its DataContext.
 */
using Ultimate_Email_Manager.ViewModels.Dialogs;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class License
    {
        public License()
        {
            InitializeComponent();
            DataContext = new LicenseViewModel(this);
        }
    }
}
