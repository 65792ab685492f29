/*
 * Finds e-mail addresses in a single file or in every file below a folder. Each file is read as
 * text, its distinct addresses are reported once through FileHasEmail with the file's path, and
 * every file is counted through IncrementNumberOfFileSearched. The token is checked before each
 * file, so a stop ends the search between files. FindEmails is the address matcher the website and
 * account searches use too.
 */
using System.Text.RegularExpressions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.QueryFunctions;

namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class SearchFileService
    {
        private static readonly Regex EmailRegex = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

        private readonly IFileSearchServiceContract contract;

        public SearchFileService(IFileSearchServiceContract contract)
        {
            this.contract = contract;
        }

        /// <summary>
        /// Each address once, whatever its case, in the order of its first appearance. A match that
        /// storage would refuse, such as a@b..com, is left out.
        /// </summary>
        internal static List<string> FindEmails(string text) =>
            EmailRegex.Matches(text).Select(match => match.Value).Where(EmailService.IsEmailValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// A file that cannot be read is logged and still counted, so a folder search goes on.
        /// </summary>
        public void SearchEmailsInFile(string filePath, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var emails = FindEmails(File.ReadAllText(filePath));
                if (emails.Count > 0)
                    contract.FileHasEmail(emails, filePath);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

            contract.IncrementNumberOfFileSearched();
        }

        public void SearchEmailsInFolder(string folderPath, CancellationToken token)
        {
            foreach (var filePath in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
                SearchEmailsInFile(filePath, token);
        }
    }
}
