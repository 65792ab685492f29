/*
 * One row of the verifier grid; it raises changes, since the grid row is updated in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ultimate_Email_Manager.Models.VerifierModels
{
    public partial class VerifierModel : ObservableObject
    {
        [ObservableProperty] private int no;
        [ObservableProperty] private string? email;
        [ObservableProperty] private int verifierCode;
        [ObservableProperty] private string? verifierValidity;
        [ObservableProperty] private string? verifierServer;
        [ObservableProperty] private string? verifierResponses;
    }
}
