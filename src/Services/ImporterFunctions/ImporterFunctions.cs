/*
 * Reads a CSV, text or Excel file and imports it into the shard databases. The mapping pairs a
 * header of the file's first line with a database column. PrepareTextFile (CsvHelper) and
 * PrepareExcelFile (ExcelDataReader, first sheet) turn each row into a JSON object of mapped
 * column -> value and put it in the shared list; the first line is skipped when it is a header, and
 * imported like any other row when it is not (the mapped names are then found by their position
 * in that line). ImportToDbWithSemaphoreAsync writes every row through
 * ManageDatabase.InsertOrUpdateEmail, at most maxParallel rows at once and never two rows with the
 * same address at once, with the row's Email_Tag value as tag or else the tag typed at the prompt.
 * It reports each imported row, bad address and new address to the contract, waits while
 * PauseImport is set, and throws OperationCanceledException when the token is cancelled;
 * OnImportCompleted ends a full run.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ExcelDataReader;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.ImporterFunctions
{
    public class ImporterFunctions
    {
        private readonly IImporterServiceContract contract;
        /// <summary>
        /// The rows report from worker tasks; the lock keeps the screen's counters from losing
        /// increments.
        /// </summary>
        private readonly object reportLock = new();
        /// <summary>
        /// One gate per address: InsertOrUpdateEmail checks and then inserts, so two rows with the
        /// same address must not run at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> addressLocks = new();

        public ImporterFunctions(IImporterServiceContract contract)
        {
            this.contract = contract;
        }

        public int PrepareTextFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken token)
        {
            using var streamReader = new StreamReader(filePath);
            using var csv = new CsvReader(streamReader, new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false });
            return FillEmailList(mappings, ReadRecords(csv), allEmailList, containHeader, token);
        }

        public int PrepareExcelFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken token)
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read);
            using var reader = ExcelReaderFactory.CreateReader(stream);

            // Read as the screen read it, so the column names are the headers it offered.
            var table = reader.AsDataSet(new ExcelDataSetConfiguration
            {
                ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true }
            }).Tables[0];

            var firstLine = table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
            var rows = table.Rows.Cast<DataRow>().Select(row =>
                row.ItemArray.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).ToArray());
            return FillEmailList(mappings, rows.Prepend(firstLine), allEmailList, containHeader, token);
        }

        public async Task ImportToDbWithSemaphoreAsync(List<string> allEmailList, string? customTag, CancellationToken token, int maxParallel)
        {
            var semaphore = new SemaphoreSlim(maxParallel);
            var tasks = new List<Task>();
            try
            {
                foreach (var row in allEmailList)
                {
                    while (contract.PauseImport)
                        await Task.Delay(200, token);

                    await semaphore.WaitAsync(token);
                    // A slot freed just as the token was cancelled still starts no row.
                    token.ThrowIfCancellationRequested();
                    tasks.Add(Task.Run(() => ImportRowAsync(row, customTag, semaphore)));
                }
            }
            finally
            {
                // Rows already started finish before the method returns or throws.
                await Task.WhenAll(tasks);
                addressLocks.Clear();
            }

            contract.OnImportCompleted();
        }

        private static IEnumerable<string[]> ReadRecords(CsvReader csv)
        {
            while (csv.Read())
                yield return csv.Parser.Record!;
        }

        /// <summary>
        /// Clears the list and fills it with one JSON object per row; the first record is the line
        /// the headers were read from.
        /// </summary>
        private static int FillEmailList(Dictionary<string, string> mappings, IEnumerable<string[]> records, List<string> allEmailList, bool containHeader, CancellationToken token)
        {
            allEmailList.Clear();
            string[]? firstLine = null;
            foreach (var record in records)
            {
                token.ThrowIfCancellationRequested();
                if (firstLine == null)
                {
                    firstLine = record;
                    if (containHeader) continue;
                }

                var columnAndValue = new Dictionary<string, string>();
                foreach (var (header, column) in mappings)
                {
                    var index = Array.IndexOf(firstLine, header);
                    if (index >= 0 && index < record.Length)
                        columnAndValue[column] = record[index];
                }

                allEmailList.Add(JsonConvert.SerializeObject(columnAndValue));
            }

            return allEmailList.Count;
        }

        private async Task ImportRowAsync(string row, string? customTag, SemaphoreSlim semaphore)
        {
            try
            {
                var columnAndValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(row)!;
                columnAndValue.Remove("Email", out var email);
                var tag = columnAndValue.TryGetValue("Email_Tag", out var rowTag) ? rowTag : customTag;

                var addressLock = addressLocks.GetOrAdd(email ?? string.Empty, _ => new SemaphoreSlim(1));
                await addressLock.WaitAsync();
                bool isNew;
                try
                {
                    isNew = await ManageDatabase.Instance.InsertOrUpdateEmail(email, columnAndValue, tag);
                }
                finally
                {
                    addressLock.Release();
                }

                lock (reportLock)
                {
                    contract.IncrementNumberOfEmailImported();
                    if (isNew) contract.UpdateNewEmail(email);
                }
            }
            catch (ArgumentException)
            {
                lock (reportLock) contract.IncrementNumberOfBadEmails();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
