/*
 * One row of the mailer grid: a recipient, whether its message was sent, the server it went
 * through and the server's reply; it raises changes, since the grid row is updated in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels
{
    public partial class MailerModel : ObservableObject
    {
        [ObservableProperty] private int no;
        [ObservableProperty] private string? email;
        [ObservableProperty] private string? mailerStatus;
        [ObservableProperty] private string? mailerServer;
        [ObservableProperty] private string? mailerResponse;
    }
}
