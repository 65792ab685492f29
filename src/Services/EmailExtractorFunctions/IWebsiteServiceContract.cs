namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IWebsiteServiceContract
    {
        int CurrentDepth { get; set; }
        int DepthSearched { get; set; }
        int NumberOfBadUrl { get; set; }
        bool PauseSearch { get; }
        void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth);
        void IncrementNumberOfUrlSearched();
    }
}
