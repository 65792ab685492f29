namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class WebsiteSearchService
    {
        private readonly IWebsiteServiceContract contract;

        public WebsiteSearchService(IWebsiteServiceContract contract)
        {
            this.contract = contract;
        }

        public Task StartWebsiteSearch(List<string> urls, int depth, int threads, CancellationToken token) => throw new NotImplementedException();
    }
}
