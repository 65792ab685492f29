using CommunityToolkit.Mvvm.ComponentModel;

namespace Ultimate_Email_Manager.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        [ObservableProperty] private string? currentMenuItem;

        public void LoadFirstPageMenu() { }

        public void ChangeUpdateAppVisibility() { }
    }
}
