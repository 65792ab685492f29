namespace Ultimate_Email_Manager.Services.ImporterFunctions
{
    public interface IImporterServiceContract
    {
        bool PauseImport { get; }
        void IncrementNumberOfEmailImported();
        void IncrementNumberOfBadEmails();
        void UpdateNewEmail(string email);
        void OnImportCompleted();
    }
}
