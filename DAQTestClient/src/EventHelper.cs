using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxvoTro
{
    /// <summary>
    /// Class handlers the application registers for every control of a kind.
    /// </summary>
    public static class EventHelper
    {
        /// <summary>
        /// One click on an editable DataGrid cell focuses and selects it (its row, in full-row
        /// selection), so that the next click or key edits it at once.
        /// </summary>
        public static void DataGridPreviewMouseLeftButtonDownEvent(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            DataGridCell cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (dataGrid == null || cell == null || cell.IsEditing || cell.IsReadOnly)
                return;

            if (!cell.IsFocused)
                cell.Focus();

            if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
            {
                if (!cell.IsSelected)
                    cell.IsSelected = true;
            }
            else
            {
                DataGridRow row = FindParent<DataGridRow>(cell);
                if (row != null && !row.IsSelected)
                    row.IsSelected = true;
            }
        }

        private static T FindParent<T>(DependencyObject obj) where T : DependencyObject
        {
            while (obj != null && !(obj is T))
                obj = obj is Visual ? VisualTreeHelper.GetParent(obj) : LogicalTreeHelper.GetParent(obj);
            return obj as T;
        }
    }
}
