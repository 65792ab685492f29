namespace Ultimate_Email_Manager.Services.ImporterFunctions
{
    public class ImporterFunctions
    {
        private readonly IImporterServiceContract contract;

        public ImporterFunctions(IImporterServiceContract contract)
        {
            this.contract = contract;
        }

        public int PrepareTextFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken token) => throw new NotImplementedException();

        public int PrepareExcelFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken token) => throw new NotImplementedException();

        public Task ImportToDbWithSemaphoreAsync(List<string> allEmailList, string? customTag, CancellationToken token, int maxParallel) => throw new NotImplementedException();
    }
}
