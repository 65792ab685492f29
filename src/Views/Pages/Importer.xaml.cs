/*
 * The Importer screen; its view model is set as the page's DataContext.
 */
using System.Windows.Controls;

namespace Ultimate_Email_Manager.Views.Pages
{
    public partial class Importer : Page
    {
        public Importer()
        {
            InitializeComponent();
            DataContext = new ViewModels.ImporterViewModel();
        }
    }
}
