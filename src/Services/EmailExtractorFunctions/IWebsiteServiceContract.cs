/*
 * What WebsiteSearchService needs from its caller: the crawl's progress and counters, the pause
 * flag it waits on, and the callbacks for found addresses and searched pages.
 */
namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IWebsiteServiceContract
    {
        int CurrentDepth { set; }
        int DepthSearched { set; }
        int NumberOfBadUrl { get; set; }
        bool PauseSearch { get; }
        void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth);
        void IncrementNumberOfUrlSearched();
    }
}
