/*
 * What the import service reports back to the importer screen: each imported row, each row whose
 * address is not valid, each address that was not stored before, and the end of the import. The
 * service reads PauseImport and waits while it is set.
 */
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
