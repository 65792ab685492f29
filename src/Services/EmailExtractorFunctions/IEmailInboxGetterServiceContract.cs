/*
 * What SearchAccountService needs from its caller: a callback for the addresses found on a server
 * and one for each mailbox searched.
 */
namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IEmailInboxGetterServiceContract
    {
        void ServerHasEmail(List<string> emailResult, string server);
        void IncrementNumberOfInboxSearched();
    }
}
