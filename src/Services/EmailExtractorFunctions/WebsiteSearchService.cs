/*
 * Crawls websites for e-mail addresses with HttpClient, one depth level at a time: level 1 is the
 * start URLs, each next level the not yet visited links on the same host found on the level
 * before, up to the depth asked. At most `threads` pages are fetched at once. Each page's
 * addresses are reported with its start URL and its level, each page is counted, and a page that
 * cannot be fetched counts as a bad URL. CurrentDepth is the level being fetched and DepthSearched
 * the last level finished. Workers wait while the search is paused; the token stops the crawl.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class WebsiteSearchService
    {
        private static readonly Regex LinkRegex = new(@"href\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly IWebsiteServiceContract contract;
        /// <summary>
        /// The contract's counters and lists are not thread-safe, so workers report one at a time.
        /// </summary>
        private readonly object reportLock = new();

        public WebsiteSearchService(IWebsiteServiceContract contract)
        {
            this.contract = contract;
        }

        public async Task StartWebsiteSearch(List<string> urls, int depth, int threads, CancellationToken token)
        {
            using var httpClient = new HttpClient();
            var visited = new ConcurrentDictionary<string, byte>();
            // Each page to fetch goes with the start URL it was reached from.
            var level = urls.Select(url => url.Trim()).Where(url => visited.TryAdd(url, 0)).Select(url => (Start: url, Page: url)).ToList();

            for (var currentDepth = 1; currentDepth <= depth && level.Count > 0; currentDepth++)
            {
                contract.CurrentDepth = currentDepth;
                var nextLevel = new ConcurrentBag<(string Start, string Page)>();
                var options = new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = token };

                await Parallel.ForEachAsync(level, options, async (item, workerToken) =>
                {
                    while (contract.PauseSearch)
                        await Task.Delay(500, workerToken);

                    string html;
                    try
                    {
                        html = await httpClient.GetStringAsync(item.Page, workerToken);
                    }
                    catch (Exception ex) when (!workerToken.IsCancellationRequested)
                    {
                        ErrorLogger.LogError(ex);
                        lock (reportLock)
                        {
                            contract.NumberOfBadUrl++;
                            contract.IncrementNumberOfUrlSearched();
                        }
                        return;
                    }

                    var emails = SearchFileService.FindEmails(html);
                    lock (reportLock)
                    {
                        if (emails.Count > 0)
                            contract.UrlHasEmail(emails, item.Start, currentDepth);
                        contract.IncrementNumberOfUrlSearched();
                    }

                    if (currentDepth == depth) return;
                    var pageUri = new Uri(item.Page);
                    foreach (Match link in LinkRegex.Matches(html))
                    {
                        if (Uri.TryCreate(pageUri, link.Groups[1].Value, out var linkUri) &&
                            (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps) &&
                            linkUri.Host == pageUri.Host &&
                            visited.TryAdd(linkUri.GetLeftPart(UriPartial.Query), 0))
                        {
                            nextLevel.Add((item.Start, linkUri.GetLeftPart(UriPartial.Query)));
                        }
                    }
                });

                contract.DepthSearched = currentDepth;
                level = nextLevel.ToList();
            }
        }
    }
}
