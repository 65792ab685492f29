/*
 * One SMTP server of the mailer; the list is saved as JSON, and the check box colour that shows
 * the last test's result is not saved.
 */
using System.Text.Json.Serialization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels
{
    public partial class SmtpSettingModel : ObservableObject
    {
        [ObservableProperty] private string? smtpServer;
        [ObservableProperty] private int smtpPort;
        [ObservableProperty] private string? userName;
        [ObservableProperty] private string? password;
        [ObservableProperty] private string? fromEmail;
        [ObservableProperty] private string? fromName;
        [ObservableProperty] private bool smtpValid;

        [ObservableProperty]
        [property: JsonIgnore]
        private Brush? smtpValidCheckBoxColor;
    }
}
