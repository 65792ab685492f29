/*
 * The Sorter screen; its view model is set as the page's DataContext.
 */
using System.Windows.Controls;

namespace Ultimate_Email_Manager.Views.Pages
{
    public partial class Sorter : Page
    {
        public Sorter()
        {
            InitializeComponent();
            DataContext = new ViewModels.SorterViewModel();
        }
    }
}
