/*
 * Static actions for a DataGrid: applying a single-column sort to the grid's default collection
 * view and collapsing a column; both take an untyped parameter and do nothing when it has the
 * wrong shape.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AISuperBuild.Helpers
{
    public static class DataGridHelpers
    {
        //  Sorting
        public static void SortByColumn(object? parameter)
        {
            // Expects exactly three values in this order: the sort member path, a
            // ListSortDirection and the DataGrid; any other shape is ignored.
            if (parameter is not object[] values || values.Length != 3) return;

            if (values[0] is not string sortMemberPath) return;
            if (values[1] is not ListSortDirection sortDirection) return;
            if (values[2] is not DataGrid dataGrid) return;

            if (dataGrid.ItemsSource == null) return;

            var dataView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (dataView == null || !dataView.CanSort) return;

            // Clearing first makes this sort replace any earlier one instead of adding a secondary
            // key.
            dataView.SortDescriptions.Clear();
            dataView.SortDescriptions.Add(new SortDescription(sortMemberPath, sortDirection));

            // Column header arrows are set here directly: the matching column shows the direction
            // and every other column is cleared.
            foreach (var column in dataGrid.Columns)
            {
                if (column.SortMemberPath == sortMemberPath)
                {
                    column.SortDirection = sortDirection;
                }
                else
                {
                    column.SortDirection = null;
                }
            }
        }

        // Hide
        public static void HideColumn(object? parameter)
        {
            if (parameter is DataGridColumn column)
            {
                column.Visibility = Visibility.Collapsed;
            }
        }
    }
}
