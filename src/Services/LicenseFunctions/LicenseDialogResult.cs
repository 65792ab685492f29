/*
 * How the licence dialog ended: a key the server accepted (Valid), a key it refused (Invalid), or
 * the window closed without a successful validation (Cancelled). App shows the main window only
 * for Valid.
 */
namespace Ultimate_Email_Manager.Services.LicenseFunctions
{
    public enum LicenseDialogResult
    {
        Valid,
        Invalid,
        Cancelled
    }
}
