/*
 * A WPF user control that lists the RAPID data declarations of one module in a grid, with one
 * value column per field of the active data type. SetModule builds a VmRapidDataEditor and makes
 * it the DataContext, and every change to its ActiveType rebuilds the value columns. Cell edits,
 * multi-cell edits, Ctrl+minus/plus offsets and clipboard pastes all write
 * VmRapidDataValue.ValueString, which only queues a pending edit. The UI idle handler then has
 * RapidDataEditManager apply the queued edits and refreshes the view model. Copy, paste and the
 * context menu act on whichever grid inside this control's focus scope holds focus.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using RobotStudio.UI.Rapid;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.Rapid;
using System.Windows.Data;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System.Windows.Input;


namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    /// <summary>
    /// Interaction logic for RapidDataEditorControl.xaml
    /// </summary>
    public partial class RapidDataEditorControl : UserControl
    {
        /// <summary>
        /// Set by Init and passed to every view model that SetModule builds, so Init has to run
        /// before SetModule.
        /// </summary>
        private RapidTaskContext _taskContext;
        /// <summary>
        /// Null until SetModule runs, so the handlers that read it check for null first. Toggling
        /// the quaternion/Euler checkbox replaces the whole instance.
        /// </summary>
        private VmRapidDataEditor _vmDataEditor;

        public RapidDataEditorControl()
        {
            this.InitializeComponent();
            // Because the control is its own focus scope, FocusManager.GetFocusedElement(this) in
            // GetSelectedGrid reports the element focused inside this control.
            FocusManager.SetIsFocusScope(this, true);
        }

        public void Init(RapidTaskContext taskCtx)
        {
            this._taskContext = taskCtx;
            // The Unloaded handler removes this subscription. The two delegates have the same
            // method and target, so they compare equal and the removal finds the one that was
            // added.
            UIEnvironment.Idle += new EventHandler(UIEnvironment_Idle);
            this.Unloaded += RapidDataEditorControl_Unloaded;
        }

        private void RapidDataEditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UIEnvironment.Idle -= new EventHandler(UIEnvironment_Idle);
        }

        /// <summary>
        /// This is async void, so an exception could not reach a caller. Both the apply step and
        /// the awaited refresh are therefore wrapped, and failures are logged once.
        /// </summary>
        private async void UIEnvironment_Idle(object sender, EventArgs e)
        {
            if(_vmDataEditor != null)
            {
                try
                {
                    // Pending edits are written to the document before Update runs, so the refresh
                    // reads text that already holds them.
                    RapidDataEditManager.CollectAndApplyEdits(_vmDataEditor);
                    await _vmDataEditor.Update(false);
                }
                catch (Exception ex)
                {                    
                    ApplicationLogger.LogExceptionOnce(null, ex, true);
                }
            }
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            this.RecreateValueColumns();
        }

        /// <summary>
        /// Only DataGridValueTextColumn columns are removed, so the fixed columns declared in XAML
        /// stay. For ValueNames {"x","y","z"} the loop adds three columns with indexes 0 to 2,
        /// bound to Values[0] through Values[2].
        /// </summary>
        private void RecreateValueColumns()
        {
            if (_vmDataEditor == null)
                return;
            VmRapidDataType type = _vmDataEditor.ActiveType;
            foreach (var c in _grid.Columns.OfType<DataGridValueTextColumn>().ToArray())
                _grid.Columns.Remove(c);
            if (type == null)
                return;

            for(int i = 0; i < type.ValueNames.Length; i++)
            {
                var col = new DataGridValueTextColumn(i);
                col.CanUserSort = false;
                col.Header = type.ValueNames[i];
                col.Binding = new Binding("Values[" + i + "].ValueString");
                (col.Binding as Binding).UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
                Style style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.BackgroundProperty, new Binding("Values[" + i + "].BackBrush")));
                style.Setters.Add(new Setter(TextBlock.ToolTipProperty, type.ValueNames[i]));
                style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(2,0,2,0)));
                // Sealing locks the style before it is attached to the column.
                style.Seal();
                col.ElementStyle = style;
                _grid.Columns.Add(col);
            }
        }

        /// <summary>
        /// On commit, the committed text is copied into every other selected value cell, each at
        /// its own column's index. The edited cell is excluded because the grid binding already
        /// writes it. Rows that are arrays are skipped.
        /// </summary>
        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var dg = (DataGrid)sender;
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            var col = e.Column as DataGridValueTextColumn;
            if (col != null)
            {
                var dataItem = (VmRapidDataDeclaration)e.Row.Item;
                var newValue = ((TextBox)e.EditingElement).Text;
                foreach (var cell in dg.SelectedCells.Where(c => c.Column is DataGridValueTextColumn).Where(c => c.Column != e.Column || c.Item != e.Row.Item))
                {
                    var cellCol = (DataGridValueTextColumn)cell.Column;
                    var cellDataItem = (VmRapidDataDeclaration)cell.Item;
                    if (!cellDataItem.IsArray)
                    {
                        cellDataItem.Values[cellCol.Index].ValueString = newValue;
                    }
                }
            }
        }

        private void DataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            var grid = (DataGrid)sender;
            // Either Ctrl key combined with the numpad or main-row minus/plus key changes the
            // selected values by 1.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
                    OffsetSelectedCellValues(grid, -1);
                else if (e.Key == Key.Add || e.Key == Key.OemPlus)
                    OffsetSelectedCellValues(grid, 1);
            }
        }

        /// <summary>
        /// Each selected value cell goes through OffsetValue, which leaves non-numeric and 9E9
        /// values unchanged.
        /// </summary>
        private void OffsetSelectedCellValues(DataGrid grid, int delta)
        {
            foreach (var cell in grid.SelectedCells.Where(c => c.Column is DataGridValueTextColumn))
            {
                var cellCol = (DataGridValueTextColumn)cell.Column;
                var cellDataItem = (VmRapidDataDeclaration)cell.Item;
                cellDataItem.Values[cellCol.Index].OffsetValue(delta);
            }
            this.Focus();
        }

        /// <summary>
        /// Array element rows may be edited only in value columns. Whole-array rows (declaration
        /// tables) may be edited only outside value columns.
        /// </summary>
        private void RapidDataEditorGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var vmDataDecl = e.Row.DataContext as VmRapidDataDeclaration;
            if (vmDataDecl != null && vmDataDecl.IsArrayElement)
            {
                // Disable editing of individual elements in an array.
                if (!(e.Column is DataGridValueTextColumn))
                {
                    e.Cancel = true;
                    return;
                }
            }
            else if(vmDataDecl != null && vmDataDecl.IsArray)
            {
                // Disable editing of elements in a DECLARATION TABLE
                if (e.Column is DataGridValueTextColumn)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// The old view model's handler is removed so that it no longer triggers column rebuilds.
        /// DataContext is assigned before Initialize is awaited. Any exception is logged rather
        /// than thrown.
        /// </summary>
        internal async Task SetModule(string moduleName)
        {
            try
            {
                if (_vmDataEditor != null)
                    _vmDataEditor.PropertyChanged -= _vmDataEditor_PropertyChanged;

                bool quatAsEuler = this._quatEulerCheckBox.IsChecked ?? false;
                _vmDataEditor = new VmRapidDataEditor(_taskContext, moduleName, quatAsEuler);
                _vmDataEditor.PropertyChanged += _vmDataEditor_PropertyChanged;

                base.DataContext = _vmDataEditor;
                await _vmDataEditor.Initialize();
            }
            catch (Exception x)
            {
                ApplicationLogger.LogException(x);
            }
        }

        private void _vmDataEditor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // Only ActiveType changes the set of value columns, so other property changes are
                // ignored.
                if(e.PropertyName == "ActiveType")
                {
                    RecreateValueColumns();
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        // Copy and paste

        internal void Copy()
        {
            var grid = GetSelectedGrid();
            if (grid != null)
                ApplicationCommands.Copy.Execute(null, grid);
        }

        /// <summary>
        /// Pasting is allowed only when exactly one cell is selected, that cell is a value cell,
        /// and the clipboard holds text.
        /// </summary>
        internal bool CanPaste()
        {
            var grid = GetSelectedGrid();
            if (grid == null)
                return false;
            if (grid.SelectedCells.Count != 1)
                return false;
            if (!(grid.SelectedCells[0].Column is DataGridValueTextColumn))
                return false;
            return System.Windows.Clipboard.ContainsText();
        }

  
        internal void Paste()
        {
            var grid = GetSelectedGrid();
            if (grid != null)
            {
                // The first selected cell is the anchor. CanPaste requires exactly one selected
                // cell.
                var cell = grid.SelectedCells[0];
                // The row position is taken from the visual cell, because a DataGridCellInfo
                // carries the item but not its index.
                var row = DRAVEVIOInternal.GUISupport.WpfDataGridUtils.GetRowIndex(DRAVEVIOInternal.GUISupport.WpfDataGridUtils.GetCell(cell));
                var col = (DataGridValueTextColumn)cell.Column;
                string text = System.Windows.Clipboard.GetText();
                // Rows fill downward from the anchor row and fields fill rightward from the anchor
                // column. For "1\t2\r\n3\t4", rows r and r+1 get 1,2 and 3,4. The Trim removes the
                // '\r' and the closing line break only, so a leading tab keeps an empty first field.
                var lines = text.TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                for(int i = 0; i < lines.Length; i++)
                {
                    // A blank line writes nothing but still uses up a row, so the lines after it
                    // keep their offset from the anchor.
                    if (string.IsNullOrWhiteSpace(lines[i]))
                        continue;
                    var rowIndex = row + i;
                    // Lines that would fall below the last row are dropped.
                    if (rowIndex >= grid.Items.Count)
                        break;
                    var fields = lines[i].Split('\t').Select(s => s.Trim()).ToArray();
                    var item = (VmRapidDataDeclaration)grid.Items[rowIndex];
                    for(int j = 0; j < fields.Length; j++)
                    {
                        // An empty field keeps the cell's value but still advances the column, so
                        // "\t5" writes 5 into the column right of the anchor.
                        if (string.IsNullOrWhiteSpace(fields[j]))
                            continue;
                        var colIndex = col.Index + j;
                        // Fields beyond the row's last value are dropped.
                        if (colIndex >= item.Values.Length)
                            break;
                        item.Values[colIndex].ValueString = fields[j];
                    }
                }
            }
        }

        /// <summary>
        /// If focus moved outside this grid, its selection is cleared. This leaves selected cells
        /// only in the focused grid, which is the grid Copy, Paste and GetSelectedDataDeclaration
        /// read. Focus moving within the same grid keeps the selection.
        /// </summary>
        private void RapidDataEditorGrid_LostFocus(object sender, RoutedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            if (grid != null)
            {
                var otherGrid = this.GetSelectedGrid();
                if(otherGrid != grid)
                    grid.SelectedCells.Clear();
            }
        }


        private void AddElement_Click(object sender, RoutedEventArgs e)
        {
            // With no active type there is no type name to create a declaration of.
            if (_vmDataEditor.ActiveType == null) return;
            _vmDataEditor.AddNewDataDeclaration(_vmDataEditor.ActiveType.Name);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button sits in a row, so its DataContext is that row's declaration.
            var elementData = (sender as Button).DataContext as VmRapidDataDeclaration;
            if (elementData != null)
            {
                _vmDataEditor.DeleteDataDeclaration(elementData);
            }
        }

        private void RapidDataEditorGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The cursor is turned into screen coordinates now, while the event arguments are
            // current. The menu is shown in a posted callback, after this event's handling has
            // returned.
            var pos = ((UIElement)e.OriginalSource).PointToScreen(new Point(e.CursorLeft, e.CursorTop));

            System.Threading.SynchronizationContext.Current.Post(state =>
            {
                try
                {
                    if (this.GetSelectedGrid() != null)
                        DRAVEVIO.Robotics.RobotStudio.Environment.CommandBarPopup.FromID("RapidDataEditorMenu").Show((int)pos.X, (int)pos.Y);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                }
            }, null);
        }
       

        /// <summary>
        /// A declaration is returned only when every selected cell lies on one row. No selection or
        /// cells on several rows give null.
        /// </summary>
        public VmRapidDataDeclaration GetSelectedDataDeclaration()
        {
            var grid = this.GetSelectedGrid();
            if (grid == null)
                return null;
            var dataItems = grid.SelectedCells.Select(c => c.Item).OfType<VmRapidDataDeclaration>().Distinct().ToArray();
            return (dataItems.Length == 1) ? dataItems[0] : null;
        }

        /// <summary>
        /// Walks up the visual tree from the focused element to the nearest DataGrid. The result is
        /// null when focus is outside any grid.
        /// </summary>
        public DataGrid GetSelectedGrid()
        {
            var focusedElement = FocusManager.GetFocusedElement(this) as UIElement;
            if (focusedElement == null)
                return null;
            return RobotStudio.API.Internal.WpfUtils.FindVisualParent<DataGrid>(focusedElement);
        }

        private async void QuatEuler_Checked(object sender, RoutedEventArgs e)
        {
            // The view model is rebuilt with the new checkbox state, and the columns are then
            // recreated because the new active type's ValueNames can differ.
            await this.SetModule(_vmDataEditor.ModuleName);
            this.RecreateValueColumns();
        }

        private async void QuatEuler_Unchecked(object sender, RoutedEventArgs e)
        {
            await this.SetModule(_vmDataEditor.ModuleName);
            this.RecreateValueColumns();
        }
    }

    /// <summary>
    /// The column records which position in a declaration's Values it shows. The edit, offset and
    /// paste code use that index to reach the value.
    /// </summary>
    public class DataGridValueTextColumn : DataGridTextColumn
    {
        public DataGridValueTextColumn(int index)
        {
            this.Index = index;
        }

        public int Index { get; set; }
    }

    /// <summary>
    /// A grid that never scrolls itself on the mouse wheel and passes wheel events on to its parent
    /// instead.
    /// </summary>
    public class RapidDataEditorGrid : DataGrid
    {
        protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // Since the parent of the grid (the tab contents) is a scrollable area it seems that when we hide the scrollbars
            // then element itself will receive the wheel event and scroll when tabbing between data.
            // We fix this by forwarding the event to the parent.
            // (The parent is actually a decorator part of the template but wouldn't notice the wheel event when it is scrolled down)
            e.Handled = true; // true because we will fire a new event.
            // The new event copies device, timestamp and delta, and is raised on the Parent with
            // this grid as its source.
            var e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            e2.RoutedEvent = DataGrid.MouseWheelEvent;
            e2.Source = this;
            ((UIElement)this.Parent).RaiseEvent(e2);
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // Do nothing event handler to make sure the grid doesn't scroll.
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return base.MeasureOverride(availableSize);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }
    }
}
