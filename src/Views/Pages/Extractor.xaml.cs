/*
 * The Extractor screen: one tab per extractor (file, website, mail account), each tab's
 * DataContext its own view model.
 */
using System.Windows.Controls;
using Ultimate_Email_Manager.ViewModels;

namespace Ultimate_Email_Manager.Views.Pages
{
    public partial class Extractor : Page
    {
        public Extractor()
        {
            InitializeComponent();
            FileTab.DataContext = new EmailExtractorFileViewModel();
            WebsiteTab.DataContext = new EmailExtractorWebsiteViewModel();
            AccountTab.DataContext = new EmailExtractorAccountViewModel();
        }
    }
}
