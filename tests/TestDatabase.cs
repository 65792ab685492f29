/*
 * Gives each test a fresh app-data folder with the program's databases, as App's startup makes
 * them. The folder and connection strings are process-wide, so the tests run one at a time.
 */
using System.Data.SQLite;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmailManager.Tests
{
    public sealed class TestDatabase : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "email-manager-tests", Guid.NewGuid().ToString("N"));

        public TestDatabase()
        {
            // As App's startup does first: ExcelDataReader needs the code-page encodings.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Directory.CreateDirectory(Folder);
            StorageFolder.AppdataFolder = Folder;
            DatabaseConnection.FirstConnectionString = $"Data Source={Path.Combine(Folder, "email_database_1.db")};Version=3;Pooling=True;";
            CreateDatabase.InitializeDatabase();
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
