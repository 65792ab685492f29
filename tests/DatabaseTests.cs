/*
 * Tests for the database layer, several screen view models and two general services. Each database
 * test opens a TestDatabase in a using block, so it works on the files in that object's Folder and
 * disposes it when the test ends. The Store helper fills the email shards through ManageDatabase.
 * The tests then drive view model properties and commands the way the screens would and check the
 * rows, counters and CanExecute states that result. The timer and error log tests check
 * elapsed-time counting across a pause and how the log file is trimmed.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using Ultimate_Email_Manager.Models.ExporterModels;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.ViewModels;

namespace EmailManager.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Inserts the addresses in order through one ManageDatabase and returns it, so a test can
        /// later update rows it already stored.
        /// </summary>
        private static async Task<ManageDatabase> Store(params string[] emails)
        {
            var manage = new ManageDatabase();
            foreach (var email in emails) await manage.InsertOrUpdateEmail(email);
            return manage;
        }

        /// <summary>
        /// Casts each Email cell to string, so a table with a null address in that column would
        /// throw here.
        /// </summary>
        private static string[] Emails(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["Email"]).ToArray();

        [Fact]
        public void InitializeDatabaseMakesEveryDatabaseAndIsRepeatable()
        {
            using var db = new TestDatabase();
            // One default and one domain file, plus one file per shard; with 4 shards that means
            // email_database_1.db to email_database_4.db.
            var expected = new[] { "default_database.db", "domain_database.db" }
                .Concat(Enumerable.Range(1, StorageFolder.TotalDatabaseShard).Select(i => $"email_database_{i}.db"));
            Assert.All(expected, name => Assert.True(File.Exists(Path.Combine(db.Folder, name)), name));

            UserSaveDataService.SaveUserData("key", "value");
            // Runs initialization a second time after storing a value; the value must still be
            // there, and an unknown key must read as null.
            CreateDatabase.InitializeDatabase();
            Assert.Equal("value", UserSaveDataService.RetrieveUserData("key"));
            Assert.Null(UserSaveDataService.RetrieveUserData("missing"));
        }

        [Fact]
        public void ScreenSettingsSurviveANewViewModel()
        {
            using var db = new TestDatabase();
            var splitter = new SplitterViewModel { NumberOfRow = 42, IncludeFirstRowCheckMark = true };
            splitter.SaveDefaultData();

            var reloaded = new SplitterViewModel();
            Assert.Equal(42, reloaded.NumberOfRow);
            // Expected true after the reload even though this test never sets it.
            Assert.True(reloaded.FirstRowContainHeader);
            Assert.True(reloaded.IncludeFirstRowCheckMark);
        }

        [Fact]
        public async Task DatabaseScreenPagesOverAllShardsInIdOrder()
        {
            using var db = new TestDatabase();
            // Twenty-five addresses with a page size of 10 give pages of 10, 10 and 5.
            await Store(Enumerable.Range(1, 25).Select(i => $"user{i}@example.com").ToArray());
            var vm = new DatabaseViewModel { PageSize = 10 };
            Assert.False(vm.PreviousDataCommand.CanExecute(null));

            // Moves from page 1 to page 2, so rows user11 to user20 come back in id order across
            // all shards.
            await vm.NextDataCommand.ExecuteAsync(null);

            Assert.Equal(25, vm.TotalEmailCounter);
            Assert.Equal(Enumerable.Range(11, 10).Select(i => $"user{i}@example.com"), Emails(vm.EmailsDataItems));
            Assert.True(vm.PreviousDataCommand.CanExecute(null));
            Assert.True(vm.NextDataCommand.CanExecute(null));
            // Setting the page directly reloads the rows; page 3 holds only the last 5, and Next
            // is then disabled.
            vm.CurrentPage = 3;
            Assert.Equal(5, vm.EmailsDataItems.Rows.Count);
            Assert.False(vm.NextDataCommand.CanExecute(null));
        }

        [Fact]
        public async Task ExporterSearchKeepsMatchingRowsInRange()
        {
            using var db = new TestDatabase();
            await Store("anna@shop.com", "ben@shop.com", "carl@shop.com", "anna@other.org", "dina@shop.com");
            // Rows 1 to 4 are searched, so dina, the fifth address, is left out even though it
            // contains "shop". Export stays disabled until a search has found rows.
            var vm = new ExporterViewModel { ExportFrom = 1, ExportTo = 4 };
            Assert.False(vm.ExportEmailCommand.CanExecute(null));

            vm.GenericSearches[0].ColumnName = "Email";
            vm.GenericSearches[0].ActionType = "Contain";
            vm.GenericSearches[0].DoOrDoNot = "Do";
            vm.GenericSearches[0].SearchText = "shop";
            vm.AddMoreRow();
            vm.GenericSearches[1].ColumnName = "Email";
            vm.GenericSearches[1].ActionType = "Start With";
            vm.GenericSearches[1].DoOrDoNot = "Do not";
            vm.GenericSearches[1].SearchText = "ben";
            // Of anna@shop, ben@shop, carl@shop and anna@other, three contain "shop", and the
            // second rule drops ben, which leaves anna and carl.
            vm.StartSearchCommand.Execute(null);

            Assert.Equal(new[] { "anna@shop.com", "carl@shop.com" }, Emails(vm.EmailListDataGrid));
            Assert.Equal(2, vm.TotalSelectedEmailCounter);
            Assert.True(vm.ExportEmailCommand.CanExecute(null));
        }

        [Fact]
        public async Task SelectionFlagsLeaveRowsWithResultsAndBlankRulesAreSkipped()
        {
            using var db = new TestDatabase();
            var manage = await Store("a@x.com", "b@x.com", "c@x.com");
            await manage.InsertOrUpdateEmail("a@x.com", new() { ["Sorter_Provider"] = "x.com" });
            await manage.InsertOrUpdateEmail("b@x.com", new() { ["Verifier_Code"] = "7" });
            // This rule has no SearchText and is skipped, so on its own it lets every row through.
            var rules = new ObservableCollection<SearchModel> { new() { ColumnName = "Email", ActionType = "Contain" } };
            var select = new SelectFromDatabase(10, 1, 10);

            // With false, rows that already hold a sorter result (a) or a verifier result (b) are
            // left out. With true, all three rows come back.
            Assert.Equal(new[] { "b@x.com", "c@x.com" }, Emails(select.SelectDataSorter(rules, false)));
            Assert.Equal(3, select.SelectDataSorter(rules, true).Rows.Count);
            Assert.Equal(new[] { "a@x.com", "c@x.com" }, Emails(select.SelectDataVerifier(rules, false)));
            Assert.Equal(3, select.SelectDataVerifier(rules, true).Rows.Count);
            // The same rule with a first argument of 2 instead of 10 returns only the first two
            // addresses.
            Assert.Equal(new[] { "a@x.com", "b@x.com" }, Emails(new SelectFromDatabase(2, 1, 10).SelectData(rules)));
        }
    }

    public class GeneralServiceTests
    {
        /// <summary>
        /// The smallest contract TimerService needs; the test reads the seconds from the first word
        /// of ProcessTime.
        /// </summary>
        private class TimedScreen : ITimerServiceContract
        {
            public string ProcessTime { get; set; } = string.Empty;
        }

        [Fact]
        public async Task TimerCountsOnlyWhileRunning()
        {
            var screen = new TimedScreen();
            var timer = new TimerService(screen);
            int Seconds() => int.Parse(screen.ProcessTime.Split(' ')[0]);
            timer.StartTimer();
            await Task.Delay(1500);
            timer.ToggleTimer();
            int paused = Seconds();
            Assert.True(paused >= 1);

            await Task.Delay(2500);
            Assert.Equal(paused, Seconds());

            // A late delay adds to the count, the 2.5 s pause must not.
            timer.ToggleTimer();
            await Task.Delay(1500);
            timer.StopTimer();
            int stopped = Seconds();
            // The 2.5 s pause would push the difference to 4 or more if it were counted.
            Assert.InRange(stopped - paused, 1, 3);
            await Task.Delay(1200);
            Assert.Equal(stopped, Seconds());
        }

        [Fact]
        public void ErrorLogWritesAndShrinks()
        {
            using var db = new TestDatabase();
            var log = Path.Combine(db.Folder, "error_log.txt");
            ErrorLogger.LogError(new InvalidOperationException("disk on fire"));
            Assert.Contains("disk on fire", File.ReadAllText(log));

            // Pads the log to 6 MB so that the size check must shrink it below 5 MB.
            File.AppendAllText(log, new string('x', 6 * 1024 * 1024));
            ErrorLogger.CheckLogFileSize();
            Assert.True(new FileInfo(log).Length < 5 * 1024 * 1024);

            // With no folder set, LogError is expected to return without throwing, as the test has
            // no assertion after it.
            StorageFolder.AppdataFolder = null;
            ErrorLogger.LogError(new Exception("no folder"));
        }
    }
}
