namespace Ultimate_Email_Manager.Services.LicenseFunctions
{
    public enum LicenseDialogResult
    {
        Valid,
        Invalid,
        Cancelled
    }
}
