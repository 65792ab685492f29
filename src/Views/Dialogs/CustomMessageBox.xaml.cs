/*
 * Shows a message in a wrapping text block and closes when OK is clicked.
 */
using System.Windows;

namespace Ultimate_Email_Manager.Views.Dialogs
{
    public partial class CustomMessageBox
    {
        public CustomMessageBox()
        {
            InitializeComponent();
        }
        
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
