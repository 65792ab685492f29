/*
 * The importer service as ImporterViewModel calls it: a file prepared into rows, then imported
 * into the shards, with the contract's reports recorded. Ids come from the shared ManageDatabase
 * counter, so none is asserted.
 */
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.ImporterFunctions;

namespace EmailManager.Tests
{
    /// <summary>
    /// Each test runs on its own TestDatabase and calls ImporterFunctions the way the importer
    /// screen does.
    /// </summary>
    public class ImporterTests
    {
        /// <summary>
        /// Records each report the importer makes. AfterImport runs after every counted import,
        /// which lets a test cancel the run at that point.
        /// </summary>
        private sealed class Recorder : IImporterServiceContract
        {
            /// <summary>
            /// Settable, so a test can release a paused import while it is waiting.
            /// </summary>
            public bool PauseImport { get; set; }
            public int Imported, Bad, Completed;
            public List<string> New = [];
            public Action? AfterImport;
            public void IncrementNumberOfEmailImported() { Imported++; AfterImport?.Invoke(); }
            public void IncrementNumberOfBadEmails() => Bad++;
            public void UpdateNewEmail(string email) => New.Add(email);
            public void OnImportCompleted() => Completed++;
        }

        /// <summary>
        /// Reads up to 100 rows of page 1 and filters them by address. Single throws if the address
        /// is missing or stored twice, so every use also checks that there is no duplicate row.
        /// </summary>
        private static DataRow Stored(string email) =>
            SelectFromDatabase.SelectEmailsForDatabase(100, 1).Select($"Email = '{email}'").Single();

        /// <summary>
        /// Runs one import end to end. The prepare step must return the expected row count. The
        /// list it fills is then imported with the given tag, and the run must end with exactly one
        /// completion report.
        /// </summary>
        private static async Task<Recorder> Import(Func<ImporterFunctions, List<string>, int> prepare, int rows, string? tag)
        {
            var recorder = new Recorder();
            var functions = new ImporterFunctions(recorder);
            var list = new List<string>();
            Assert.Equal(rows, await Task.Run(() => prepare(functions, list)));
            // The task returned by the async import is awaited to completion before the completion
            // count is checked.
            await Task.Run(() => functions.ImportToDbWithSemaphoreAsync(list, tag, CancellationToken.None, 100));
            Assert.Equal(1, recorder.Completed);
            return recorder;
        }

        [Fact]
        public async Task CsvWithHeader_LandsMappedColumns_AndCounts()
        {
            using var db = new TestDatabase();
            ManageDatabase.CreateColumn("Source");
            ManageDatabase.CreateColumn("Order"); // a keyword, usable only as a quoted name
            // The existing address starts with tag "first". The import below has to overwrite it.
            await ManageDatabase.Instance.InsertOrUpdateEmail("old@example.com", null, "first");
            var path = Path.Combine(db.Folder, "list.csv");
            File.WriteAllText(path, "Name,Mail,Group,From\nAnn,new@example.com,vip,fair\nBob,old@example.com,club,web\nCy,not-an-address,vip,web\n");
            // Keys are the file's header names and values are database columns; "Name" lands in
            // the keyword column "Order".
            var mappings = new Dictionary<string, string> { ["Mail"] = "Email", ["Group"] = "Email_Tag", ["From"] = "Source", ["Name"] = "Order" };

            // The count of 3 covers all data rows, including the invalid one. The file's Group
            // column wins over the "prompt" tag.
            var recorder = await Import((f, list) => f.PrepareTextFile(mappings, path, list, true, CancellationToken.None), 3, "prompt");

            // new@ and old@ are imported. not-an-address is counted as bad and never stored, which
            // leaves two rows.
            Assert.Equal((2, 1), (recorder.Imported, recorder.Bad));
            Assert.Equal(["new@example.com"], recorder.New);
            Assert.Equal(("vip", "fair", "Ann"), (Stored("new@example.com")["Email_Tag"], Stored("new@example.com")["Source"], Stored("new@example.com")["Order"]));
            // The stored row of old@ takes the file's tag and source, replacing "first".
            Assert.Equal(("club", "web"), (Stored("old@example.com")["Email_Tag"], Stored("old@example.com")["Source"]));
            Assert.Equal(2, SelectFromDatabase.SelectEmailsForDatabase(100, 1).Rows.Count);
        }

        [Fact]
        public async Task SameAddressOnManyRows_CountsEveryRow_NewOnce_AndLogsNothing()
        {
            using var db = new TestDatabase();
            var path = Path.Combine(db.Folder, "list.csv");
            File.WriteAllLines(path, ["Email,Email_Tag", .. Enumerable.Range(0, 10).Select(i => $"same@example.com,t{i}")]);
            // A writer holding the address's shard keeps the rows' inserts waiting, so rows that
            // ran at once would all find the address missing and insert it.
            using var writer = new SQLiteConnection($"Data Source={Path.Combine(db.Folder, CreateDatabase.GetShardDatabaseName("same@example.com"))};Version=3;Pooling=false;");
            writer.Open();
            var hold = writer.BeginTransaction();
            // The rollback 500 ms later releases the shard, so the waiting inserts go ahead; the
            // writer itself stores nothing.
            _ = Task.Delay(500).ContinueWith(_ => hold.Rollback());

            var recorder = await Import((f, list) => f.PrepareTextFile(new() { ["Email"] = "Email", ["Email_Tag"] = "Email_Tag" }, path, list, true, CancellationToken.None), 10, null);

            // All ten rows count as imported, yet the address is reported new only once. Its tag
            // comes from whichever row wrote last, so only the "t" prefix is checked.
            Assert.Equal((10, 0), (recorder.Imported, recorder.Bad));
            Assert.Equal(["same@example.com"], recorder.New);
            Assert.StartsWith("t", (string)Stored("same@example.com")["Email_Tag"]);
            // A missing error log shows that no row's insert failed along the way.
            Assert.False(File.Exists(Path.Combine(db.Folder, "error_log.txt")));
        }

        [Fact]
        public async Task FileWithoutHeaderOrTagColumn_ImportsFirstLine_WithPromptTag()
        {
            using var db = new TestDatabase();
            var path = Path.Combine(db.Folder, "list.txt");
            // Without a header, the first line is data as well, so both lines are expected to
            // import.
            File.WriteAllText(path, "x,a@example.com\ny,b@example.com\n");
            // With no header, the screen offers the first line's values as the headers.
            var mappings = new Dictionary<string, string> { ["a@example.com"] = "Email" };

            var recorder = await Import((f, list) => f.PrepareTextFile(mappings, path, list, false, CancellationToken.None), 2, "prompt");

            // With no tag column mapped, each row takes the "prompt" tag.
            Assert.Equal(2, recorder.New.Count);
            Assert.Equal("prompt", Stored("a@example.com")["Email_Tag"]);
            Assert.Equal("prompt", Stored("b@example.com")["Email_Tag"]);
        }

        [Fact]
        public async Task Excel_ImportsFirstSheet()
        {
            using var db = new TestDatabase();
            var path = Path.Combine(db.Folder, "list.xlsx");
            WriteXlsx(path, [["Mail", "Group"], ["x1@example.com", "vip"], ["x2@example.com", "club"]], [["Mail", "Group"], ["other@example.com", "no"]]);
            var mappings = new Dictionary<string, string> { ["Mail"] = "Email", ["Group"] = "Email_Tag" };

            var recorder = await Import((f, list) => f.PrepareExcelFile(mappings, path, list, true, CancellationToken.None), 2, "prompt");

            Assert.Equal(2, recorder.Imported);
            Assert.Equal("vip", Stored("x1@example.com")["Email_Tag"]);
            Assert.Equal("club", Stored("x2@example.com")["Email_Tag"]);
            Assert.Equal(2, SelectFromDatabase.SelectEmailsForDatabase(100, 1).Rows.Count);
        }

        /// <summary>
        /// Five rows are imported with PauseImport set from the start.
        /// </summary>
        [Fact]
        public async Task Import_WaitsWhilePaused_AndStopsOnCancel()
        {
            using var db = new TestDatabase();
            var path = Path.Combine(db.Folder, "list.csv");
            File.WriteAllLines(path, ["Email", .. Enumerable.Range(0, 5).Select(i => $"p{i}@example.com")]);
            var recorder = new Recorder { PauseImport = true };
            var functions = new ImporterFunctions(recorder);
            var list = new List<string>();
            functions.PrepareTextFile(new() { ["Email"] = "Email" }, path, list, true, CancellationToken.None);
            using var cts = new CancellationTokenSource();
            recorder.AfterImport = cts.Cancel;

            // The import is started but not awaited, so the test can watch it while it is paused.
            var import = Task.Run(() => functions.ImportToDbWithSemaphoreAsync(list, null, cts.Token, 1));
            await Task.Delay(500);
            // After 500 ms of pause, nothing may have been imported.
            Assert.Equal(0, recorder.Imported);
            recorder.PauseImport = false;

            // Unpausing lets one row in; its AfterImport cancels the token. ThrowsAnyAsync also
            // accepts TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => import);
            Assert.Equal(1, recorder.Imported);
            // A cancelled run never reports completion.
            Assert.Equal(0, recorder.Completed);
        }

        // A workbook of inline-string sheets: the minimal parts ExcelDataReader reads.
        private static void WriteXlsx(string path, params string[][][] sheets)
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // In Create mode only one entry stream can be open at a time. Part disposes each
            // writer before the next entry is made.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            void Part(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }

            // Sheet i is named S{i}, linked through rId{i}, and stored at worksheets/sheet{i}.xml.
            // With ids starting at 1, sheets[i - 1] supplies its rows.
            var ids = Enumerable.Range(1, sheets.Length).ToArray();
            Part("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>" +
                string.Concat(ids.Select(i => $"<sheet name=\"S{i}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>")) + "</sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                string.Concat(ids.Select(i => $"<Relationship Id=\"rId{i}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>")) + "</Relationships>");
            foreach (var i in ids)
                Part($"xl/worksheets/sheet{i}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>" + string.Concat(sheets[i - 1].Select(row =>
                    "<row>" + string.Concat(row.Select(cell => $"<c t=\"inlineStr\"><is><t>{cell}</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
        }
    }
}
