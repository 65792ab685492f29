/*
 * Stand-in for the ExcelDataReader.DataSet package, which is not served here: AsDataSet reads every
 * sheet of an IExcelDataReader into one DataTable, taking the first row as column names when the
 * table configuration asks for a header row.
 */
using System.Data;

namespace ExcelDataReader
{
    /// <summary>
    /// Unlike the real package's class, which also has FilterRow, FilterColumn, ReadHeaderRow and
    /// EmptyColumnNamePrefix, this stub offers only UseHeaderRow.
    /// </summary>
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    /// <summary>
    /// Only ConfigureDataTable is kept here; the real class also has FilterSheet and
    /// UseColumnDataType.
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
        {
            var dataSet = new DataSet();
            do
            {
                bool useHeaderRow = configuration?.ConfigureDataTable?.Invoke(reader).UseHeaderRow ?? false;
                var table = new DataTable(reader.Name);
                bool first = true;
                while (reader.Read())
                {
                    if (first)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = useHeaderRow ? Convert.ToString(reader.GetValue(i)) ?? string.Empty : string.Empty;
                            if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = $"Column{i}";
                            table.Columns.Add(name, typeof(object));
                        }
                        first = false;
                        if (useHeaderRow) continue;
                    }
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < values.Length && i < reader.FieldCount; i++)
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
