namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class SearchAccountService
    {
        private readonly IEmailInboxGetterServiceContract contract;

        public SearchAccountService(IEmailInboxGetterServiceContract contract)
        {
            this.contract = contract;
        }

        public Task SearchWithImap(string server, int port, string userName, string password, bool searchBody, CancellationToken token) => throw new NotImplementedException();

        public Task SearchWithPop(string server, int port, string userName, string password, bool searchBody, CancellationToken token) => throw new NotImplementedException();
    }
}
