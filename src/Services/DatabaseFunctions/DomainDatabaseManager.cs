/*
 * Reads and writes the per-domain cache of sorter and verifier results in the DomainStorage table,
 * whose connection string database setup must already have assigned. Lookups return empty strings
 * or 0 when the domain has no row, when a column is NULL, or when any error occurs, so a miss and
 * a failure look the same to the caller. Each writer touches only its own columns, which lets
 * sorter and verifier results for one domain build up in a single row. All errors are logged and
 * swallowed, never thrown.
 */
using System;
using System.Data.SQLite;

using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions
{
    internal class DomainDatabaseManager
    {
        // Sorter
        public static (string Provider, string Software) GetDomainDetailsSorter(string domain)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "SELECT Sorter_Provider, Sorter_Software FROM DomainStorage WHERE Domain = @Domain";
                        command.Parameters.AddWithValue("@Domain", domain);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string provider = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                string software = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                                return (provider, software);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogError(ex); }
            return (string.Empty, string.Empty);
        }

        // Verifier
        public static (int Code, string Server) GetDomainDetailsVerifier(string domain)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "SELECT Verifier_Code, Verifier_Server FROM DomainStorage WHERE Domain = @Domain";
                        command.Parameters.AddWithValue("@Domain", domain);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                int code = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                                string server = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                                return (code, server);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogError(ex); }
            return (0, string.Empty);
        }

        // Domain add/update database
        public static void AddOrUpdateDomainDetailsSorter(string domainName, string provider, string software)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString))
                {
                    connection.Open();

                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(connection))
                        {
                            command.CommandText = @"UPDATE DomainStorage SET Sorter_Provider = @Provider, Sorter_Software = @Software WHERE Domain = @Domain";

                            command.Parameters.AddWithValue("@Domain", domainName);
                            command.Parameters.AddWithValue("@Provider", provider);
                            command.Parameters.AddWithValue("@Software", software);

                            int rowsAffected = command.ExecuteNonQuery();

                            // Zero means the domain is new. A matching row whose values are
                            // already identical still counts as affected, so no duplicate insert
                            // is tried.
                            if (rowsAffected == 0)
                            {
                                command.CommandText = @"INSERT INTO DomainStorage (Domain, Sorter_Provider, Sorter_Software) VALUES (@Domain, @Provider, @Software)";
                                command.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogError(ex); }
        }

        /// <summary>
        /// Uses the same update-then-insert pattern for the verifier columns and leaves the sorter
        /// columns alone. It stamps Verifier_Date with SQLite's datetime('now'), which gives UTC
        /// text in YYYY-MM-DD HH:MM:SS form.
        /// </summary>
        public static void AddOrUpdateDomainDetailsVerifier(string domainName, int verifierCode, string verifierServer)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString))
                {
                    connection.Open();

                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(connection))
                        {
                            command.CommandText = @"UPDATE DomainStorage SET Verifier_Code = @VerifierCode, Verifier_Server = @VerifierServer, Verifier_Date = datetime('now') WHERE Domain = @Domain";

                            command.Parameters.AddWithValue("@Domain", domainName);
                            command.Parameters.AddWithValue("@VerifierCode", verifierCode);
                            command.Parameters.AddWithValue("@VerifierServer", verifierServer);

                            int rowsAffected = command.ExecuteNonQuery();

                            if (rowsAffected == 0)
                            {
                                command.CommandText = @"INSERT INTO DomainStorage (Domain, Verifier_Code, Verifier_Server, Verifier_Date) VALUES (@Domain, @VerifierCode, @VerifierServer, datetime('now'))";
                                command.ExecuteNonQuery();
                            }

                            // Commit runs after both statements. An exception before this point
                            // skips it, so the update or insert is discarded.
                            transaction.Commit();
                        }
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogError(ex); }
        }
    }
}
