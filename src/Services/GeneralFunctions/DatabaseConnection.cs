/*
 * The shared connection strings: the first shard (its schema stands for all shards), the domain
 * cache and the settings database. App and CreateDatabase assign them at startup.
 */
namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public static class DatabaseConnection
    {
        public static string FirstConnectionString { get; set; } = string.Empty;
        public static string DomainConnectionString { get; set; } = string.Empty;
        public static string SettingConnectionString { get; set; } = string.Empty;
    }
}
