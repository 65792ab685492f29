/*
 * Sets up the program's SQLite storage under the app-data folder: one domain database, one
 * settings database and a fixed number of email shard databases. Each database is created on first
 * run and given its table and journal settings. InitializeDatabase publishes the domain and
 * settings connection strings on DatabaseConnection before building their tables, because the
 * table builders read those shared strings instead of taking a path. Every step is repeatable, so
 * a second run on an existing folder changes nothing. GetShardDatabaseName maps an address to the
 * shard file that holds it, and CreateShardDatabase can build that file by name.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions
{
    internal static class CreateDatabase
    {
        public static void InitializeDatabase()
        {
            try
            {
                // When no app-data folder is set, nothing is created and this method assigns no
                // connection strings.
                if (StorageFolder.AppdataFolder == null) return;

                // Paths and connections
                string domainDatabasePath = Path.Combine(
                    StorageFolder.AppdataFolder,
                    "domain_database.db"
                );

                string settingDatabasePath = Path.Combine(
                    StorageFolder.AppdataFolder,
                    "default_database.db"
                );

                // Create all the databases if they do not exist
                if (!File.Exists(domainDatabasePath)) SQLiteConnection.CreateFile(domainDatabasePath);
                if (!File.Exists(settingDatabasePath)) SQLiteConnection.CreateFile(settingDatabasePath);

                // Store the connection strings - Domain and Setting
                DatabaseConnection.DomainConnectionString = $"Data Source={domainDatabasePath};Version=3;Pooling=True;";
                // Both strings must be assigned before CreateDomainDatabase and
                // CreateSettingDatabase run, since those methods open connections from these
                // static values.
                DatabaseConnection.SettingConnectionString = $"Data Source={settingDatabasePath};Version=3;Pooling=True;";

                // Create email databases only if they don't exist
                for (int i = 1; i <= StorageFolder.TotalDatabaseShard; i++)
                {
                    // Shards are numbered from 1 to TotalDatabaseShard to match the shardIndex + 1
                    // naming in GetShardDatabaseName. With a total of 4, the files are
                    // email_database_1.db to email_database_4.db.
                    string databaseName = $"email_database_{i}.db";
                    CreateShardDatabase(databaseName);
                }

                CreateDomainDatabase();
                CreateSettingDatabase();

                // Configure database settings for performance
                ConfigureDatabaseSettings(DatabaseConnection.DomainConnectionString);
                // The shards were already tuned inside CreateShardDatabase, so only the two shared
                // databases are configured here.
                ConfigureDatabaseSettings(DatabaseConnection.SettingConnectionString);
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown, so a failed setup stops the caller.
                ErrorLogger.LogError(ex);
                throw;
            }
        }

        // Email database
        private static void CreateEmailTable(string emailConnectionString)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(emailConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // Email is UNIQUE, so inserting an address that is already in this shard
                        // fails with a constraint error. Email_Id is an INTEGER PRIMARY KEY, which
                        // SQLite uses as the rowid. IF NOT EXISTS leaves existing tables and data
                        // untouched on a rerun.
                        command.CommandText = @"
            CREATE TABLE IF NOT EXISTS Email_Data (
                Email_Id INTEGER primary key,
                Email TEXT NOT NULL UNIQUE,                          
                Email_Tag TEXT,
                Email_DateAdded DATE,
                Extractor_Type INTEGER,
                Extractor_Url TEXT,
                Extractor_Country TEXT,
                Extractor_Keyword TEXT,
                Extractor_SearchEngine INTEGER,
                Extractor_Depth INTEGER,
                Extractor_Date DATE,
                Verifier_Code INTEGER,
                Verifier_Validity TEXT,
                Verifier_Server TEXT,
                Verifier_Responses TEXT,
                Verifier_Date DATE,
                Sorter_Provider TEXT,
                Sorter_Software TEXT,
                Sorter_Date DATE
            );
            CREATE INDEX IF NOT EXISTS idx_email ON Email_Data (Email);";

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                throw;
            }
        }

        // Domain database
        private static void CreateDomainDatabase()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // Domain is UNIQUE and SQLite compares TEXT case-sensitively by default,
                        // so each exact domain string has at most one row. The lookups and upserts
                        // in DomainDatabaseManager rely on this.
                        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS DomainStorage (
                    Domain_Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Domain TEXT UNIQUE, 
                    Sorter_Provider TEXT, 
                    Sorter_Software TEXT, 
                    Verifier_Code INTEGER, 
                    Verifier_Server TEXT, 
                    Verifier_Date DATE
                );";

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                throw;
            }
        }

        // Setting database
        private static void CreateSettingDatabase()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // key is UNIQUE, so each setting name can be stored only once.
                        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Default_Settings (
                    key TEXT UNIQUE,
                    value TEXT
                );";

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                throw;
            }
        }

        // For better database performance
        private static void ConfigureDatabaseSettings(string connectionString)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // WAL journaling is recorded in the database file and lets readers
                        // continue while a write is in progress. synchronous=NORMAL flushes to
                        // disk less often than FULL.
                        command.CommandText = @"
                 PRAGMA journal_mode=WAL;
                 PRAGMA synchronous=NORMAL;";

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Picks the shard from the first four bytes of the address's MD5 digest, read as a signed
        /// int. The method takes the absolute value, reduces it modulo TotalDatabaseShard and turns
        /// it into a 1-based file name. For example, with 8 shards and a value of -21, Math.Abs
        /// gives 21, 21 % 8 is 5, and the result is email_database_6.db. The address is hashed
        /// exactly as given, so spellings that differ only in case or whitespace can land in
        /// different shards.
        /// </summary>
        internal static string GetShardDatabaseName(string email)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(email));
                int shardIndex = Math.Abs(BitConverter.ToInt32(hashBytes, 0)) %
                                StorageFolder.TotalDatabaseShard;
                return $"email_database_{shardIndex + 1}.db";
            }
        }

        /// <summary>
        /// Builds one shard by file name: it creates the file, the Email_Data table and the journal
        /// settings, and each step can be repeated on an existing shard. It returns without doing
        /// anything when no app-data folder is set.
        /// </summary>
        internal static void CreateShardDatabase(string databaseName)
        {
            if (StorageFolder.AppdataFolder == null) return;

            string dbPath = Path.Combine(
                StorageFolder.AppdataFolder,
                databaseName
            );

            if (!File.Exists(dbPath)) SQLiteConnection.CreateFile(dbPath);

            string connectionString = $"Data Source={dbPath};Version=3;Pooling=True;";

            CreateEmailTable(connectionString);
            ConfigureDatabaseSettings(connectionString);
        }
    }
}
