namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IEmailInboxGetterServiceContract
    {
        void ServerHasEmail(List<string> emailResult, string server);
        void IncrementNumberOfInboxSearched();
    }
}
