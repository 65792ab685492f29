namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class SearchFileService
    {
        private readonly IFileSearchServiceContract contract;

        public SearchFileService(IFileSearchServiceContract contract)
        {
            this.contract = contract;
        }

        public void SearchEmailsInFile(string filePath, CancellationToken token) => throw new NotImplementedException();

        public void SearchEmailsInFolder(string folderPath, CancellationToken token) => throw new NotImplementedException();
    }
}
