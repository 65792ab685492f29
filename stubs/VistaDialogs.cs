/*
 * Stand-in for the Ookii.Dialogs.Wpf package, which is not served here: the Vista dialogs the app
 * calls, each handing on to WPF's own Microsoft.Win32 dialog.
 */
namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public string FileName { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = FileName, Filter = Filter, Title = Title };
            var result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaOpenFileDialog
    {
        public string FileName { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { FileName = FileName, Filter = Filter, Title = Title };
            var result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }

    /// <summary>
    /// The real Ookii class also has Description, UseDescriptionForTitle and ShowNewFolderButton;
    /// this stub keeps only SelectedPath and always shows WPF's own folder picker.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { FolderName = SelectedPath };
            var result = dialog.ShowDialog();
            SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
