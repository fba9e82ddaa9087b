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

namespace DRAVEVIOInternal.GUISupport
{
    // A text column whose editor offers the items of ItemsSource.
    public class DataGridComboTextColumn : DataGridTextColumn
    {
        public System.Collections.IEnumerable ItemsSource { get; set; }
    }
}

namespace DRAVEVIOInternal.GUISupport.WpfControls
{
    using System;

    public class Command : ICommand
    {
        readonly Action<object> _execute;

        public Command(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}

namespace RobotStudio.API.Internal
{
    using IWin32Window = System.Windows.Forms.IWin32Window;

    public static class WpfUtils
    {
        // The window's owner is kept as it is.
        public static void SetOwner(System.Windows.Window window, IWin32Window owner)
        {
        }

        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = child != null ? VisualTreeHelper.GetParent(child) : null;
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        // The first descendant of this type in the visual tree (depth first) that matches.
        public static T FindVisualChild<T>(this DependencyObject parent, System.Func<T, bool> match = null) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T;
                if (found != null && (match == null || match(found)))
                {
                    return found;
                }
                found = child.FindVisualChild(match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Fits each column of the list view's grid view to its content.
        public static void ResizeListViewColumns(ListView listView)
        {
            var gridView = listView.View as GridView;
            if (gridView == null)
            {
                return;
            }
            foreach (var column in gridView.Columns)
            {
                column.Width = column.ActualWidth;
                column.Width = double.NaN;
            }
        }
    }
}
