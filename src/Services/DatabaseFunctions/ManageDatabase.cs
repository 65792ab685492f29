using System.Collections.Concurrent;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ookii.Dialogs.Wpf;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.QueryFunctions;
using Ultimate_Email_Manager.Views;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions;

internal class ManageDatabase : IDisposable
{
    /// <summary>
    /// Lazy with default settings builds exactly one instance on first access to Instance, even
    /// under concurrent access. The constructor is public, though, and each extra instance opens
    /// its own settings connection and has its own id counter.
    /// </summary>
    private static readonly Lazy<ManageDatabase> instance = new(() => new ManageDatabase());
    private readonly SQLiteConnection settingConnection;
    private bool disposed = false;
    /// <summary>
    /// Holds the last id handed out. For example, if the highest Email_Id in the shards is 10, the
    /// first new address gets id 11.
    /// </summary>
    private int lastEmailId = 0;

    public ManageDatabase()
    {
        settingConnection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
        settingConnection.Open();
        using var journalCmd = new SQLiteCommand("PRAGMA journal_mode=WAL;", settingConnection);
        journalCmd.ExecuteNonQuery();

        using var syncCmd = new SQLiteCommand("PRAGMA synchronous=NORMAL;", settingConnection);
        syncCmd.ExecuteNonQuery();

        // Opens every shard file, so the first access to Instance pays for a full scan.
        lastEmailId = GetHighestEmailId(); // Initialize with the highest id in use
    }

    public static ManageDatabase Instance => instance.Value;

    /// <summary>
    /// The flag makes repeated calls harmless. There is no finalizer: by the time one ran, the
    /// settings connection could already be finalized, and closing it then throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        settingConnection?.Close();
        settingConnection?.Dispose();
        disposed = true;
    }

    /// <summary>
    /// The increment is atomic, so concurrent inserts within this instance never receive the same
    /// id. An id is taken before the insert runs, so a failed insert leaves a gap that is never
    /// reused.
    /// </summary>
    public int GetNextGlobalEmailId()
    {
        // Use Interlocked to safely increment and return the new ID:
        return Interlocked.Increment(ref lastEmailId);
    }
    

    /// <summary>
    /// Returns true when the address was newly inserted and false when it already existed; in both
    /// cases any given columns are then updated. Column names are checked only inside
    /// UpdateEmailValue, so a bad name throws after a new row has already been inserted.
    /// </summary>
    public async Task<bool> InsertOrUpdateEmail(string email, Dictionary<string, string>? columnAndValue = null, string? customTag = null)
    {
        if (!EmailService.IsEmailValid(email))
            throw new ArgumentException("Email is not valid.", nameof(email));

        var shardDatabaseName = CreateDatabase.GetShardDatabaseName(email);
        var shardDatabasePath = Path.Combine(StorageFolder.AppdataFolder, shardDatabaseName);

        await using var conn = new SQLiteConnection($"Data Source={shardDatabasePath};Version=3;Pooling=True;");
        conn.Open();

        // Check if the email already exists
        bool exists = EmailExists(email, conn);

        // If the email does not exist, insert it along with the additional column values if provided.
        if (!exists)
        {
            // An id is drawn only for new addresses, so existing rows keep their Email_Id.
            int globalEmailId = GetNextGlobalEmailId();
            try
            {
                // SQLite's datetime('now') stores the time in UTC. Email_Tag is NULL when no tag
                // is given.
                string insertQuery = @"
        INSERT INTO Email_Data (Email_Id, Email, Email_DateAdded, Email_Tag) 
        VALUES (@Email_Id, @Email, datetime('now'), @CustomTag);";

                await using var insertEmailCmd = new SQLiteCommand(insertQuery, conn);
                insertEmailCmd.Parameters.AddWithValue("@Email_Id", globalEmailId);
                insertEmailCmd.Parameters.AddWithValue("@Email", email);
                insertEmailCmd.Parameters.AddWithValue("@CustomTag", (object?)customTag ?? DBNull.Value);
                insertEmailCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception("Error inserting email into database.", ex);
            }
        }

        // Update additional column values if provided
        if (columnAndValue != null && columnAndValue.Count > 0)
            UpdateEmailValue(email, conn, columnAndValue);

        return !exists;
    }

    public void UpdateEmailValue(string email, SQLiteConnection conn, Dictionary<string, string> columnAndValue)
    {
        if (columnAndValue == null || columnAndValue.Count == 0) return; // Early exit if no columns to update

        if (columnAndValue.Keys.Any(k => !IsValidColumnName(k)))
            throw new ArgumentException("Invalid column name.", nameof(columnAndValue));

        var updateBuilder = new StringBuilder("UPDATE Email_Data SET ");
        foreach (var column in columnAndValue.Keys)
            updateBuilder.Append($"\"{column}\" = @{column},");

        // The early return guarantees at least one "col = @col," segment, so the last character is
        // always a comma.
        updateBuilder.Length--; // Remove trailing comma
        updateBuilder.Append(" WHERE Email = @Email;");


        using var updateValueCmd = new SQLiteCommand(updateBuilder.ToString(), conn);

        foreach (var column in columnAndValue)
            updateValueCmd.Parameters.AddWithValue($"@{column.Key}", column.Value);

        updateValueCmd.Parameters.AddWithValue("@Email", email);
        updateValueCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the column list only from the database behind FirstConnectionString, relying on
    /// CreateColumn to keep all shards with the same schema. When addId is false, Email_Id is
    /// dropped from the list.
    /// </summary>
    public static List<string> GetTableSchemaToList(bool addId = true)
    {
        var columnNames = new List<string>();

        using var conn = new SQLiteConnection(DatabaseConnection.FirstConnectionString);
        conn.Open();

        using var getTableSchemaListCmd = new SQLiteCommand("PRAGMA table_info(Email_Data);", conn);
        using var reader = getTableSchemaListCmd.ExecuteReader();
        while (reader.Read())
        {
            var columnName = reader["name"]?.ToString();
            if (!string.IsNullOrEmpty(columnName) && (addId || columnName != "Email_Id"))
                columnNames.Add(columnName);
        }

        return columnNames;
    }

    /// <summary>
    /// Parallel.For excludes its upper bound, hence the +1, so shards 1 to TotalDatabaseShard are
    /// visited. A missing file adds nothing. A shard that throws is logged and counts as zero, so
    /// the total can be lower than the true row count.
    /// </summary>
    public static int GetRowCountOfTable()
    {
        int totalCount = 0;

        // Process each shard file in parallel.
        Parallel.For(1, StorageFolder.TotalDatabaseShard + 1, i =>
        {
            string shardFileName = $"email_database_{i}.db";
            string shardPath = Path.Combine(StorageFolder.AppdataFolder, shardFileName);

            if (!File.Exists(shardPath))
                return;

            string connectionString = $"Data Source={shardPath};Version=3;Pooling=True;";
            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM Email_Data", conn))
                    {
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        // Use Interlocked.Add for thread-safe addition.
                        Interlocked.Add(ref totalCount, count);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

        });

        return totalCount;
    }

    /// <summary>
    /// Ids moved from an older database keep their gaps, so the row count can be lower than an id
    /// already in use; the highest id over all shards is not. A missing shard adds nothing.
    /// </summary>
    private static int GetHighestEmailId() =>
        SelectFromDatabase.QueryShards("SELECT IFNULL(MAX(Email_Id), 0) AS Highest FROM Email_Data", _ => { })
            .AsEnumerable().Select(row => Convert.ToInt32(row["Highest"])).DefaultIfEmpty(0).Max();

    /// <summary>
    /// The match ignores case, in line with SQLite treating column names without regard to case.
    /// </summary>
    private static bool ColumnExists(string tableName, string columnName, SQLiteConnection conn)
    {
        using var pragmaCmd = new SQLiteCommand($@"
        PRAGMA table_info({tableName});", conn);
        using var reader = pragmaCmd.ExecuteReader();
        while (reader.Read())
            if (reader["name"].ToString().Equals(columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Allows only letters, digits and underscores. char.IsLetterOrDigit also accepts non-ASCII
    /// letters. An empty string passes this check, so CreateColumn tests for blank names
    /// separately.
    /// </summary>
    private static bool IsValidColumnName(string columnName)
    {
        return columnName.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Returns without any error when the name is blank or invalid. Each shard is checked and
    /// altered on its own connection, so a shard that already has the column is skipped while the
    /// others still get it.
    /// </summary>
    public static void CreateColumn(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName) || !IsValidColumnName(columnName))
            return;

        // Process each shard in parallel.
        Parallel.For(1, StorageFolder.TotalDatabaseShard + 1, i =>
        {
            string shardFileName = $"email_database_{i}.db";
            string shardPath = Path.Combine(StorageFolder.AppdataFolder, shardFileName);
            string connectionString = $"Data Source={shardPath};Version=3;Pooling=True;";
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();

            // Only add the column if it doesn't already exist.
            if (ColumnExists("Email_Data", columnName, conn))
                return;

            // The name has already been checked, so it cannot contain the double quotes used to
            // delimit it. The column is typed TEXT to match the string values written by the
            // update and insert methods.
            string createColumnQuery = $@"ALTER TABLE Email_Data ADD COLUMN ""{columnName}"" TEXT;";
            using var createColumnCommand = new SQLiteCommand(createColumnQuery, conn);
            createColumnCommand.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns true as soon as any row matches; ExecuteScalar yields null when no row exists.
    /// </summary>
    public bool EmailExists(string email, SQLiteConnection conn)
    {
        string query = "SELECT 1 FROM Email_Data WHERE Email = @Email";
        using var command = new SQLiteCommand(query, conn);
        command.Parameters.AddWithValue("@Email", email);

        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// Inserts one row containing the four fixed columns plus the given extra columns, inside a
    /// transaction. It returns true only when the row was written, and false, without drawing an id,
    /// when the address is already in its shard. Validation happens before an id is drawn, so
    /// rejected input does not consume an id.
    /// </summary>
    public bool InsertNewEmailOnly(string email, Dictionary<string, string> columnAndValue, string? customTag = null)
    {
        if (!EmailService.IsEmailValid(email))
            throw new ArgumentException("Email is not valid.", nameof(email));

        if (columnAndValue != null && columnAndValue.Keys.Any(k => !IsValidColumnName(k)))
            throw new ArgumentException("Invalid column name.", nameof(columnAndValue));

        var shardDatabaseName = CreateDatabase.GetShardDatabaseName(email);
        var shardDatabasePath = Path.Combine(StorageFolder.AppdataFolder, shardDatabaseName);

        // Open connection to the appropriate shard.
        var connectionString = $"Data Source={shardDatabasePath};Version=3;Pooling=True;";
        using var conn = new SQLiteConnection(connectionString);
        conn.Open();

        if (EmailExists(email, conn))
            return false;

        // Obtain a globally unique Email_Id.
        int globalEmailId = GetNextGlobalEmailId();

        using var transaction = conn.BeginTransaction();
        {
            try
            {
                // Build an insert query using the explicit Email_Id.
                var insertQueryBuilder =
                    new StringBuilder(
                        $@"
        INSERT INTO Email_Data (Email_Id, Email, Email_DateAdded, Email_Tag");
                // The column list and the parameter list both come from the same enumeration of
                // Keys, so they line up. For example, keys Extractor_Type and Extractor_Url give
                // "(Email_Id, Email, Email_DateAdded, Email_Tag, Extractor_Type, Extractor_Url)
                // VALUES (@Email_Id, @Email, datetime('now'), @CustomTag, @Extractor_Type,
                // @Extractor_Url)".
                if (columnAndValue != null && columnAndValue.Count > 0)
                    insertQueryBuilder.Append(", " + string.Join(", ", columnAndValue.Keys));

                insertQueryBuilder.Append(") VALUES (@Email_Id, @Email, datetime('now'), @CustomTag");
                if (columnAndValue != null && columnAndValue.Count > 0)
                    insertQueryBuilder.Append(", " + string.Join(", ", columnAndValue.Keys.Select(k => "@" + k)));

                insertQueryBuilder.Append(");");

                using var manageEmailDataCmd = new SQLiteCommand(insertQueryBuilder.ToString(), conn, transaction);
                // Set the Email_Id explicitly.
                manageEmailDataCmd.Parameters.AddWithValue("@Email_Id", globalEmailId);
                manageEmailDataCmd.Parameters.AddWithValue("@Email", email);
                manageEmailDataCmd.Parameters.AddWithValue("@CustomTag", (object?)customTag ?? DBNull.Value);

                if (columnAndValue != null)
                    foreach (var column in columnAndValue)
                        manageEmailDataCmd.Parameters.AddWithValue($"@{column.Key}", column.Value);

                // If no row was affected, the transaction is rolled back and false is returned.
                if (manageEmailDataCmd.ExecuteNonQuery() > 0)
                {
                    transaction.Commit();
                    return true;
                }

                transaction.Rollback();
                return false;
            }
            catch (Exception ex)
            {
                // The transaction is rolled back before the error is wrapped and rethrown, so a
                // failed insert leaves the shard unchanged.
                transaction.Rollback();
                throw new Exception("Error inserting email and additional column values into the database.", ex);
            }
        }
    }

    /// <summary>
    /// Startup's move of the older Documents database, when it exists: the shards first get the old
    /// columns they lack, then the rows move, and the old folder is deleted only when the move did
    /// not throw.
    /// </summary>
    public static async Task MoveOlderDatabaseToShards()
    {
        var oldDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ultimate Email Manager", "email_database.db");
        if (!File.Exists(oldDbPath))
            return;

        using (var oldConn = new SQLiteConnection($"Data Source={oldDbPath};Version=3;Pooling=false;"))
        {
            oldConn.Open();
            foreach (var column in GetColumnNames(oldConn, "Email_Data"))
                CreateColumn(column);
        }

        await MoveToShardedDatabasesAction();
        await DeleteFolderWithRetry();
    }

    /// <summary>
    /// Copies every row and every column, including the old Email_Id, from the older database into
    /// the shard chosen for each address. Each target shard must already have all of the old
    /// columns. A missing old file is only logged, and the method then returns normally.
    /// </summary>
    public static async Task MoveToShardedDatabasesAction()
    {
        try
        {
            var documentUltimateEmailManager = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ultimate Email Manager");
            var oldDbPath = Path.Combine(documentUltimateEmailManager, "email_database.db");
            if (!File.Exists(oldDbPath))
            {
                ErrorLogger.LogError(new FileNotFoundException("Old database not found", oldDbPath));
                return;
            }

            var connString = $"Data Source={oldDbPath};Version=3;Pooling=false;";
            await using var oldConn = new SQLiteConnection(connString);
            await oldConn.OpenAsync();

            const string fetchQuery = "SELECT * FROM Email_Data;";
            await using var fetchCmd = new SQLiteCommand(fetchQuery, oldConn);
            await using var reader = await fetchCmd.ExecuteReaderAsync();

            // Store insert commands for each shard
            var insertCommands = new Dictionary<string, string>();
            var connections = new Dictionary<string, SQLiteConnection>();


            // One open connection is cached per target shard and reused for all rows bound for
            // that shard until the loop ends; they are closed even when a row fails.
            try
            {
                while (await reader.ReadAsync())
                {
                    // Extract values from old row.
                    var email = reader["Email"].ToString();
                    var globalId = Convert.ToInt32(reader["Email_Id"]);
                    var dbName = CreateDatabase.GetShardDatabaseName(email);

                    // Determine target shard (no need to add the extension since already included)
                    var targetDbPath = Path.Combine(StorageFolder.AppdataFolder, dbName);
                    var targetConnString = $"Data Source={targetDbPath};Version=3;Pooling=True;";

                    // Get or create connection
                    if (!connections.ContainsKey(dbName))
                    {
                        var newConn = new SQLiteConnection(targetConnString);
                        await newConn.OpenAsync();
                        connections[dbName] = newConn;

                        if (!insertCommands.ContainsKey(dbName))
                        {
                            // The column list comes from the old table, so the same statement text is
                            // used for every shard. INSERT OR IGNORE skips rows that break a target
                            // constraint instead of failing the whole move.
                            var columns = GetColumnNames(oldConn, "Email_Data");
                            var columnList = string.Join(", ", columns.Select(c => $"\"{c}\""));
                            var parameterPlaceholders = string.Join(", ", columns.Select(c => "@" + c));

                            insertCommands[dbName] = $@"
                            INSERT OR IGNORE INTO Email_Data ({columnList})
                            VALUES ({parameterPlaceholders});";
                        }
                    }

                    var conn = connections[dbName];
                    await using var insertCmd = new SQLiteCommand(insertCommands[dbName], conn);

                    // Each parameter is bound to the current row's raw value, so the column types from
                    // the old file carry over.
                    foreach (var col in GetColumnNames(oldConn, "Email_Data"))
                        insertCmd.Parameters.AddWithValue("@" + col, reader[col]);

                    await insertCmd.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                foreach (var newConn in connections.Values)
                {
                    await newConn.CloseAsync();  // Close connections after all data is moved
                    newConn.Dispose();           // Dispose them to release unmanaged resources
                }
            }
            
            oldConn.Close();
            oldConn.Dispose();
            
            // Pooled connections are cleared and finalizers are run so that no connection object
            // still holds the database files open, which lets DeleteFolderWithRetry remove the old
            // folder afterwards.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();

        }
        catch (Exception ex)
        {
            // Log the error if needed.
            ErrorLogger.LogError(ex);
            // The error is rethrown after logging, so the caller sees that the move failed.
            throw;
        }
    }
    
    /// <summary>
    /// Deletes the whole Documents folder recursively. After an IOException it waits 2 seconds and
    /// tries again, up to five attempts in total. After the fifth failure it returns without an
    /// error. Other exception types reach the caller, and a folder that is already gone counts as
    /// success.
    /// </summary>
    public static async Task DeleteFolderWithRetry()
    {
        var documentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ultimate Email Manager");
        for (var i = 0; i < 5; i++) // Retry up to 5 times
            try
            {
                if (Directory.Exists(documentFolder))
                    Directory.Delete(documentFolder, true);

                break; // If successful, exit the loop
            }
            catch (IOException)
            {
                await Task.Delay(2000); // Wait 2 seconds before retrying
            }
    }

    /// <summary>
    /// Returns the names in the order table_info lists them, which is the order of the table's
    /// columns.
    /// </summary>
    private static List<string> GetColumnNames(SQLiteConnection conn, string tableName)
    {
        var columns = new List<string>();
        using var cmd = new SQLiteCommand($"PRAGMA table_info({tableName});", conn);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            columns.Add(reader["name"].ToString());

        return columns;
    }
    
}
