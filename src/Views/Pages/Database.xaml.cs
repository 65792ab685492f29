/*
 * Builds the database grid's columns from the table schema and lets the user choose which ones to
 * show. Each header is a panel with the column name at child 0 and a checkbox tagged with that
 * name at child 1, and every method here relies on that layout. The toggle button switches between
 * edit mode, where all columns and checkboxes are shown at auto width, and normal mode, where the
 * checkboxes are hidden and each column's visibility is saved under its name plus "Visibility".
 * LoadColumn reads these saved values back, so the key format must stay the same on both sides.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ultimate_Email_Manager.Services.DatabaseFunctions;

namespace Ultimate_Email_Manager.Views.Pages
{
    /// <summary>
    /// Interaction logic for Database.xaml
    /// </summary>
    public partial class Database : Page
    {
        public Database()
        {
            InitializeComponent();
            LoadColumn();
        }

        // header with a checkbox which will be used to toggle the visibility of the column
        private UIElement CreateColumnHeader(string columnName)
        {
            // The order of the children matters: text first, checkbox second. The other methods
            // find them by index.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0) };
            var textBlock = new TextBlock { Text = columnName };
            var checkBox = new CheckBox
            {
                IsChecked = true,
                Tag = columnName
            };
            // Both events use one handler, which reads IsChecked to decide the visibility. The
            // handlers are attached after IsChecked is set, so building the header does not fire
            // them.
            checkBox.Checked += ToggleColumnVisibility;
            checkBox.Unchecked += ToggleColumnVisibility;

            panel.Children.Add(textBlock);
            panel.Children.Add(checkBox);
            return panel;
        }

        //Handle the column visibility
        private void ToggleColumnVisibility(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            string? columnName = checkBox.Tag?.ToString();

            // Find the column with the header matching the checkbox tag
            foreach (var column in LoadDatabaseTable.Columns)
            {
                // Only the first column whose header text matches is changed, so with duplicate
                // names only the first column would respond.
                if (column.Header is StackPanel panel && (panel.Children[0] as TextBlock)?.Text == columnName)
                {
                    column.Visibility = checkBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the visibility checkbox for each column in the DataGrid.
        /// </summary>
        private void ShowVisibilityCheckbox()
        {
            foreach (var column in LoadDatabaseTable.Columns)
            {
                if (column.Header is StackPanel panel)
                {
                    if (panel.Children[1] is CheckBox checkBox)
                    {
                        checkBox.Visibility = Visibility.Visible;
                        // Setting IsChecked to true fires Checked on boxes that were unchecked;
                        // the next line also makes the column visible directly.
                        checkBox.IsChecked = true;
                    }
                    // Every column is shown in edit mode so the user can reach every checkbox,
                    // including those of hidden columns.
                    column.Visibility = Visibility.Visible;
                    column.Width = DataGridLength.Auto;
                }
            }
        }

        /// <summary>
        /// Leaves edit mode: hides the checkboxes, resets the widths to equal star shares, saves
        /// each column's visibility, and counts the visible columns.
        /// </summary>
        private void HideVisibilityCheckbox()
        {
            int visibleColumnCount = 0;

            foreach (var column in LoadDatabaseTable.Columns)
            {
                if (column.Header is StackPanel panel)
                {
                    if (panel.Children[1] is CheckBox checkBox)
                    {
                        checkBox.Visibility = Visibility.Collapsed;
                    }
                    if (column.Visibility == Visibility.Visible)
                    {
                        visibleColumnCount++;
                    }
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
                if (column.Header is StackPanel headerPanel)
                {
                    string? columnName = (headerPanel.Children[0] as TextBlock)?.Text;
                    if (column.Visibility == Visibility.Visible)
                    {
                        // The saved key is the header text plus "Visibility", for example
                        // "EmailVisibility" for a column named Email. LoadColumn reads the same
                        // key.
                        UserSaveDataService.SaveUserData(columnName + "Visibility", "Visible");
                    }
                    else
                    {
                        UserSaveDataService.SaveUserData(columnName + "Visibility", "Collapsed");
                    }
                }
            }

            // With more than nine visible columns, equal shares would be too narrow, so all
            // columns switch to auto width. For example, ten visible columns get auto width, while
            // nine share the width evenly.
            if (visibleColumnCount > 9)
            {
                foreach (var column in LoadDatabaseTable.Columns)
                {
                    column.Width = DataGridLength.Auto;
                }
            }
        }

        private void ToggleColumnVisibilityButton_Click(object sender, RoutedEventArgs e)
        {
            // The button text doubles as the mode flag: "Done" means edit mode is on.
            if (ToggleColumnVisibilityButton.Content.ToString() == "Done")
            {
                HideVisibilityCheckbox();
                ToggleColumnVisibilityButton.Content = "Toggle Column Visibility";
            }
            else
            {
                ToggleColumnVisibilityButton.Content = "Done";
                ShowVisibilityCheckbox();
            }
        }

        //Updates the email counter on the bottom right
        public void RefreshTotalEmailCounter()
        {
            // Reloads the current page through the view model named in the markup, which also
            // refreshes the counter.
            DatabaseViewModel.LoadEmailsForCurrentPage();
        }

        #region Since the column is not a trivial amount, we need to set them Manually

        //Set Column for LoadDatabaseTable
        #pragma warning disable CS8604 // Possible null reference argument.
        #pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
        public void LoadColumn()
        {
            List<string> tableSchema = ManageDatabase.GetTableSchemaToList(true);

            // With a null or empty schema the existing columns stay as they are, but
            // HideVisibilityCheckbox below still runs.
            if (tableSchema != null && tableSchema.Count > 0)
            {
                // Clear existing columns
                LoadDatabaseTable.Columns.Clear();
                int visibilityCount = 0;

                foreach (var column in tableSchema)
                {
                    // Add columns with Header and Binding
                    var gridColumn = new DataGridTextColumn();

                    gridColumn.Header = CreateColumnHeader(column);
                    // The binding path is the schema column name, so each row must expose a member
                    // with that exact name.
                    gridColumn.Binding = new Binding(column);

                    // Set column width to fill space evenly
                    gridColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);

                    string savedVisibility = UserSaveDataService.RetrieveUserData(column + "Visibility");

                    // The first four schema columns are always shown, even if their saved value is
                    // "Collapsed"; later columns are shown only when saved as "Visible". For
                    // example, with columns A to F and only F saved as Visible, A to D and F are
                    // shown and E is hidden.
                    if (visibilityCount < 4 || savedVisibility == "Visible")
                    {
                        gridColumn.Visibility = Visibility.Visible; // show by default the first 4
                        visibilityCount++;
                    }
                    else
                    {
                        gridColumn.Visibility = Visibility.Collapsed; // hide by default any column after
                    }

                    LoadDatabaseTable.Columns.Add(gridColumn);
                }
            }
            // Runs after loading, so the visibility just applied, including the forced first four,
            // is saved straight back and the widths are set.
            HideVisibilityCheckbox();
        }
        #pragma warning restore CS8604 // Possible null reference argument.
        #pragma warning restore CS8600 // Converting null literal or possible null value to non-nullable type.

        #endregion
    }
}
