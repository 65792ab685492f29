/*
 * The Splitter screen; its view model is set as the page's DataContext.
 */
using System.Windows.Controls;

namespace Ultimate_Email_Manager.Views.Pages
{
    public partial class Splitter : Page
    {
        public Splitter()
        {
            InitializeComponent();
            DataContext = new ViewModels.SplitterViewModel();
        }
    }
}
