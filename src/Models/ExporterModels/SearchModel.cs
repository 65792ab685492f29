/*
 * One rule row of a selection: a column, a match ("Start With", "End With", "Contain"), "Do" or
 * "Do not", and the text to match.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ultimate_Email_Manager.Models.ExporterModels
{
    public partial class SearchModel : ObservableObject
    {
        [ObservableProperty] private string? columnName;
        [ObservableProperty] private string? actionType;
        [ObservableProperty] private string? doOrDoNot;
        [ObservableProperty] private string? searchText;
    }
}
