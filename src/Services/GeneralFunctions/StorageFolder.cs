/*
 * Where the program keeps its files: the per-user data folder that App sets at startup, and the
 * number of shard databases the addresses are spread over (email_database_1.db and up).
 */
namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public static class StorageFolder
    {
        public static string? AppdataFolder { get; set; }

        public static int TotalDatabaseShard { get; set; } = 8;
    }
}
