/*
 * Startup's jobs: the licence file is refused while the licence server can't be reached, the update
 * check compares the version document a server on 127.0.0.1 serves with the program's version, and
 * an older Documents database moves into the shards (its folder goes only after a successful move).
 */
using System.Data;
using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.LicenseFunctions;

namespace EmailManager.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Without a reachable licence server, the check fails both with no licence file and with a
        /// well-formed key in the file.
        /// </summary>
        [Fact]
        public async Task LicenseFileIsRefusedWithoutTheServer()
        {
            using var db = new TestDatabase();
            Assert.False(await ValidateLicense.CheckLicenseFileAsync());

            File.WriteAllText(Path.Combine(db.Folder, "license"), "ABCD-EFGH-IJKL-MNOP" + Environment.NewLine);
            Assert.False(await ValidateLicense.CheckLicenseFileAsync());
        }

        [Fact]
        public async Task UpdateIsFoundOnlyWhenTheServedVersionIsNewer()
        {
            using var db = new TestDatabase();
            var newer = new Version(typeof(CheckForUpdate).Assembly.GetName().Version!.Major + 1, 0).ToString();
            Assert.True(await CheckAgainstServedDocument($"{{\"version\":\"{newer}\",\"url\":\"http://127.0.0.1/setup.exe\"}}"));
            // The check leaves the served version and URL in static properties, which are read
            // here.
            Assert.Equal(newer, CheckForUpdate.NewVersion);
            Assert.Equal("http://127.0.0.1/setup.exe", CheckForUpdate.UpdateUrl);

            // 0.0.1 is older than the program, so the check reports no update.
            Assert.False(await CheckAgainstServedDocument("{\"version\":\"0.0.1\",\"url\":\"http://127.0.0.1/old.exe\"}"));
        }

        [Fact]
        public async Task UnreachableUpdateServerGivesNoUpdate()
        {
            using var db = new TestDatabase();
            // Nothing listens on the free port, so the request fails and the check gives false.
            UserSaveDataService.SaveUserData("updateServerValue", $"http://127.0.0.1:{FreePort()}/latest.json");
            Assert.False(await new CheckForUpdate().CheckForUpdatesAsync());
        }

        [Fact]
        public async Task OlderDatabaseMovesIntoTheShardsAndItsFolderGoes()
        {
            using var db = new TestDatabase();
            using var old = new OlderDatabase(db.Folder, "Old_Note");

            await ManageDatabase.MoveOlderDatabaseToShards();

            var rows = SelectFromDatabase.SelectEmailsForDatabase(10, 1).Rows;
            Assert.Equal(2, rows.Count);
            // The move keeps the ids 7 and 12 and carries the extra column across.
            Assert.Equal((7L, "ann@example.com", "first"), ((long)rows[0]["Email_Id"], (string)rows[0]["Email"], (string)rows[0]["Old_Note"]));
            Assert.Equal((12L, "bob@example.org", "second"), ((long)rows[1]["Email_Id"], (string)rows[1]["Email"], (string)rows[1]["Old_Note"]));
            // The old folder is removed only after the move succeeds.
            Assert.False(Directory.Exists(old.Folder));
        }

        [Fact]
        public async Task AddressesStoredAfterTheMoveGetIdsAboveTheMovedOnes()
        {
            using var db = new TestDatabase();
            using var old = new OlderDatabase(db.Folder, "Old_Note");
            await ManageDatabase.MoveOlderDatabaseToShards();

            // At startup the shared ManageDatabase is first built after the move.
            var manage = new ManageDatabase();
            for (int i = 0; i < 24; i++)
                Assert.True(manage.InsertNewEmailOnly($"new{i}@example.net", new()));

            var ids = SelectFromDatabase.SelectEmailsForDatabase(100, 1).Rows.Cast<DataRow>().Select(row => (long)row["Email_Id"]);
            // New addresses continue after the highest moved id, 12: the 24 inserts get ids 13
            // through 36.
            Assert.Equal([7, 12, .. Enumerable.Range(13, 24).Select(id => (long)id)], ids);
        }

        [Fact]
        public async Task FailedMoveKeepsTheOlderDatabase()
        {
            using var db = new TestDatabase();
            // A name with a space is one CreateColumn does not add, so the move's insert fails.
            using var old = new OlderDatabase(db.Folder, "\"Old Note\"");

            // Any exception type passes the check. The old database file must survive the failed
            // move.
            await Assert.ThrowsAnyAsync<Exception>(ManageDatabase.MoveOlderDatabaseToShards);
            Assert.True(File.Exists(Path.Combine(old.Folder, "email_database.db")));
        }

        /// <summary>
        /// Serves one JSON reply on a free port and points updateServerValue at it. It then runs
        /// the update check and waits up to 5 s for the reply to go out, so a request that never
        /// arrived ends in a timeout.
        /// </summary>
        private static async Task<bool> CheckAgainstServedDocument(string json)
        {
            string prefix = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            UserSaveDataService.SaveUserData("updateServerValue", prefix + "latest.json");
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                context.Response.ContentType = "application/json";
                // Closing with the body writes it synchronously and ends the response.
                context.Response.Close(Encoding.UTF8.GetBytes(json), false);
            });
            bool found = await new CheckForUpdate().CheckForUpdatesAsync();
            await serve.WaitAsync(TimeSpan.FromSeconds(5));
            return found;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The older single database with one extra column, in a Documents folder under the test's
        /// folder; on Linux, MyDocuments follows XDG_DOCUMENTS_DIR, restored on Dispose.
        /// </summary>
        private sealed class OlderDatabase : IDisposable
        {
            /// <summary>
            /// Holds the original value for restoring; when it is null, Dispose removes the
            /// variable again.
            /// </summary>
            private readonly string? documents = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
            public string Folder { get; }

            public OlderDatabase(string testFolder, string extraColumn)
            {
                string documentsFolder = Path.Combine(testFolder, "Documents");
                Folder = Path.Combine(documentsFolder, "Ultimate Email Manager");
                Directory.CreateDirectory(Folder);
                // The variable is redirected only after the folder exists, so the move finds the
                // database in it.
                Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documentsFolder);

                // Pooling=false leaves no pooled connection holding the file once conn is
                // disposed, so the move is able to delete the folder.
                using var conn = new SQLiteConnection($"Data Source={Path.Combine(Folder, "email_database.db")};Version=3;Pooling=false;");
                conn.Open();
                // extraColumn is spliced in as written, so a quoted name containing a space is a
                // valid column in this old table.
                using var cmd = new SQLiteCommand($@"CREATE TABLE Email_Data (Email_Id INTEGER PRIMARY KEY, Email TEXT, Email_Tag TEXT, {extraColumn} TEXT);
                    INSERT INTO Email_Data VALUES (7, 'ann@example.com', 'a', 'first'), (12, 'bob@example.org', NULL, 'second');", conn);
                cmd.ExecuteNonQuery();
            }

            public void Dispose() => Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
        }
    }
}
