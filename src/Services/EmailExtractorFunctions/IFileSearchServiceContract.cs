namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public interface IFileSearchServiceContract
    {
        void FileHasEmail(List<string> emailResult, string file);
        void IncrementNumberOfFileSearched();
    }
}
