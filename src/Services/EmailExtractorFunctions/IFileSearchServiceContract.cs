/*
 * What SearchFileService needs from its caller: a callback for each file's addresses and one for
 * each file searched.
 */
namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IFileSearchServiceContract
    {
        void FileHasEmail(List<string> emailResult, string file);
        void IncrementNumberOfFileSearched();
    }
}
