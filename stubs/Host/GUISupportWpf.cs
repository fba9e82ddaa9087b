// Stand-in for the host application's WPF helpers: theme colours and data-grid utilities (see README).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRAVEVIOInternal.GUISupport
{
    public class ThemeAdapter
    {
        public Color BackColorLight => SystemColors.ControlLightColor;
    }

    public static class WpfDataGridUtils
    {
        public static DataGridCell GetCell(DataGridCellInfo cellInfo)
        {
            var content = cellInfo.Column?.GetCellContent(cellInfo.Item);
            return content?.Parent as DataGridCell;
        }

        public static int GetRowIndex(DataGridCell cell)
        {
            var row = cell != null ? DataGridRow.GetRowContainingElement(cell) : null;
            return row != null ? row.GetIndex() : -1;
        }

        // A single click on a cell focuses it, so it can be edited without a second click.
        public static void DataGridSingleClickToSelectHandler(object sender, MouseButtonEventArgs e)
        {
            var cell = sender as DataGridCell;
            if (cell != null && !cell.IsEditing && !cell.IsReadOnly && !cell.IsFocused)
            {
                cell.Focus();
            }
        }
    }
}
