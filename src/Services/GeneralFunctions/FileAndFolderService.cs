/*
 * File and folder pickers for the screens, each returning the chosen path or "" when cancelled,
 * and the CSV export of a result table to a file the user picks.
 */
using System.Data;
using System.Globalization;
using System.IO;
using CsvHelper;
using Ookii.Dialogs.Wpf;

namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class FileAndFolderService
    {
        public string CsvAndTxtFileSelector() => SelectFile("CSV and text files (*.csv;*.txt)|*.csv;*.txt");

        public string AllFileSelector() => SelectFile("All files (*.*)|*.*");

        public string AllFolderSelector()
        {
            var dialog = new VistaFolderBrowserDialog();
            return dialog.ShowDialog() == true ? dialog.SelectedPath : string.Empty;
        }

        public static void ExportDataTable(DataTable dataTable)
        {
            try
            {
                var dialog = new VistaSaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    Title = "Export"
                };
                if (dialog.ShowDialog() != true) return;

                WriteDataTable(dataTable, dialog.FileName);
                CustomDialogService.ShowMessage("Export completed.");
            }
            catch (Exception ex)
            {
                ErrorLogger.KnownErrorAndLogError("An error occurred while exporting", ex);
            }
        }

        /// <summary>
        /// A header row of the column names, then one line per row.
        /// </summary>
        internal static void WriteDataTable(DataTable dataTable, string filePath)
        {
            using var writer = new StreamWriter(filePath);
            using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture);
            foreach (DataColumn column in dataTable.Columns)
                csv.WriteField(column.ColumnName);
            csv.NextRecord();
            foreach (DataRow row in dataTable.Rows)
            {
                foreach (var value in row.ItemArray)
                    csv.WriteField(value?.ToString());
                csv.NextRecord();
            }
        }

        private static string SelectFile(string filter)
        {
            var dialog = new VistaOpenFileDialog { Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }
    }
}
