/*
 * Keeps the screens' settings as key/value text in the Default_Settings table of the settings
 * database. A key that was never saved reads back as null.
 */
using System.Data.SQLite;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions
{
    /// <summary>
    /// Each call opens its own connection to the settings database and runs one parameterised
    /// statement; any failure is logged and swallowed, so a failed save is silent and a failed read
    /// looks the same as a key that was never saved.
    /// </summary>
    internal static class UserSaveDataService
    {
        public static void SaveUserData(string key, string? value)
        {
            try
            {
                using var connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
                connection.Open();
                // The upsert needs a unique or primary key on key; saving "theme" twice leaves one
                // row holding the second value.
                using var command = new SQLiteCommand(
                    "INSERT INTO Default_Settings (key, value) VALUES (@Key, @Value) ON CONFLICT(key) DO UPDATE SET value = excluded.value;",
                    connection);
                command.Parameters.AddWithValue("@Key", key);
                // A null value is stored as SQL NULL, which a read then returns as null.
                command.Parameters.AddWithValue("@Value", (object?)value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public static string? RetrieveUserData(string key)
        {
            try
            {
                using var connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
                connection.Open();
                using var command = new SQLiteCommand("SELECT value FROM Default_Settings WHERE key = @Key;", connection);
                command.Parameters.AddWithValue("@Key", key);
                // A result that is not text, such as NULL or a number, comes back as null rather
                // than converted.
                return command.ExecuteScalar() is string value ? value : null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return null;
            }
        }
    }
}
