/*
 * The Mailer screen; its view model is set as the page's DataContext.
 */
using System.Windows.Controls;

namespace Ultimate_Email_Manager.Views.Pages
{
    public partial class Mailer : Page
    {
        public Mailer()
        {
            InitializeComponent();
            DataContext = new ViewModels.MailerViewModel();
        }
    }
}
