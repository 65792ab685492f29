/*
 * Reads addresses back out of the shard databases, merged across the shards in Email_Id order.
 * SelectEmailsForDatabase gives one page of all addresses. An instance selects by an Email_Id
 * range (from..to), at most a given amount of rows, filtered by the user's rules: each rule row
 * takes a column, a match ("Start With", "End With", "Contain"), "Do" or "Do not", and a text; a
 * rule with any part left blank is skipped. The sorter and verifier selections can leave out the
 * rows that already hold a sorter or verifier result.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Ultimate_Email_Manager.Models.ExporterModels;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions
{
    internal class SelectFromDatabase
    {
        private readonly int amount;
        private readonly int from;
        private readonly int to;

        public SelectFromDatabase(int amount, int from, int to)
        {
            this.amount = amount;
            this.from = from;
            this.to = to;
        }

        public static DataTable SelectEmailsForDatabase(int pageSize, int currentPage)
        {
            var offset = Math.Max(currentPage - 1, 0) * pageSize;
            // Each shard gives its first offset + pageSize rows, so the merged order holds the page.
            var merged = QueryShards("SELECT * FROM Email_Data ORDER BY Email_Id LIMIT @Limit;",
                command => command.Parameters.AddWithValue("@Limit", offset + pageSize));
            return TakeRows(merged, offset, pageSize);
        }

        public DataTable SelectData(ObservableCollection<SearchModel> rules) => Select(rules, string.Empty);

        public DataTable SelectDataSorter(ObservableCollection<SearchModel> rules, bool selectSortedEmail) =>
            Select(rules, selectSortedEmail ? string.Empty : " AND (Sorter_Provider IS NULL OR Sorter_Provider = '')");

        public DataTable SelectDataVerifier(ObservableCollection<SearchModel> rules, bool selectVerifiedEmail) =>
            Select(rules, selectVerifiedEmail ? string.Empty : " AND (Verifier_Code IS NULL OR Verifier_Code = 0)");

        private DataTable Select(IEnumerable<SearchModel> rules, string extraCondition)
        {
            var columns = ManageDatabase.GetTableSchemaToList(true);
            var where = new StringBuilder("WHERE Email_Id BETWEEN @From AND @To" + extraCondition);
            var values = new List<string>();

            foreach (var rule in rules)
            {
                if (string.IsNullOrWhiteSpace(rule.ColumnName) || string.IsNullOrWhiteSpace(rule.ActionType) ||
                    string.IsNullOrWhiteSpace(rule.DoOrDoNot) || string.IsNullOrEmpty(rule.SearchText))
                    continue;
                // The column must be one of the table's, since it is written into the statement.
                if (!columns.Contains(rule.ColumnName)) continue;

                var pattern = rule.ActionType switch
                {
                    "Start With" => rule.SearchText + "%",
                    "End With" => "%" + rule.SearchText,
                    _ => "%" + rule.SearchText + "%"
                };
                var parameter = "@Rule" + values.Count;
                values.Add(pattern);
                where.Append(rule.DoOrDoNot == "Do not"
                    ? $" AND (\"{rule.ColumnName}\" IS NULL OR \"{rule.ColumnName}\" NOT LIKE {parameter})"
                    : $" AND \"{rule.ColumnName}\" LIKE {parameter}");
            }

            var merged = QueryShards($"SELECT * FROM Email_Data {where} ORDER BY Email_Id LIMIT @Amount;", command =>
            {
                command.Parameters.AddWithValue("@From", from);
                command.Parameters.AddWithValue("@To", to);
                command.Parameters.AddWithValue("@Amount", amount);
                for (var i = 0; i < values.Count; i++)
                    command.Parameters.AddWithValue("@Rule" + i, values[i]);
            });
            return TakeRows(merged, 0, amount);
        }

        /// <summary>
        /// Runs the statement on every shard that exists and merges the rows in Email_Id order.
        /// </summary>
        internal static DataTable QueryShards(string sql, Action<SQLiteCommand> addParameters)
        {
            var result = new DataTable();
            for (var i = 1; i <= StorageFolder.TotalDatabaseShard; i++)
            {
                var shardPath = Path.Combine(StorageFolder.AppdataFolder!, $"email_database_{i}.db");
                if (!File.Exists(shardPath)) continue;

                using var connection = new SQLiteConnection($"Data Source={shardPath};Version=3;Pooling=True;");
                connection.Open();
                using var command = new SQLiteCommand(sql, connection);
                addParameters(command);
                using var reader = command.ExecuteReader();
                var shardTable = new DataTable();
                shardTable.Load(reader);
                result.Merge(shardTable, false, MissingSchemaAction.Add);
            }

            result.DefaultView.Sort = result.Columns.Contains("Email_Id") ? "Email_Id ASC" : string.Empty;
            return result.DefaultView.ToTable();
        }

        private static DataTable TakeRows(DataTable table, int skip, int take)
        {
            var page = table.Clone();
            for (var i = skip; i < table.Rows.Count && i < skip + take; i++)
                page.ImportRow(table.Rows[i]);
            return page;
        }
    }
}
