/*
 * Every screen's view model stores its settings through this when the user saves settings.
 */
namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public interface ISaveDefaultData
    {
        void SaveDefaultData();
    }
}
