using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using Window = DRAVEVIO.Robotics.RobotStudio.Environment.Window;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    /// <summary>
    /// The signal grid of the I/O signal editor: filters and a sort button on top, an info bar
    /// for a cfg file that does not parse, and one row per signal with one column per attribute
    /// of the file's version. The VmIODataEditor set as DataContext writes the grid's edits to
    /// the document; the control owns it and disposes it.
    /// </summary>
    public class IODataEditorControl : UserControl, IDisposable
    {
        private ComboBox _typeFilter;
        private ComboBox _directionFilter;
        private TextBox _nameFilter;
        private DataGrid _grid;
        private VmIODataEditor _vm;
        private List<VmCfgAttributeDef> _columnDefs;                   // the definitions the columns were made from

        public IODataEditorControl()
        {
            // The filter indexes are the view model's: All, Digital, Analog, Group and All,
            // Input, Output.
            _typeFilter = new ComboBox() { ItemsSource = new string[] { "All", "Digital", "Analog", "Group" } };
            _typeFilter.SetBinding(Selector.SelectedIndexProperty, new Binding("SignalTypeFilter") { Mode = BindingMode.TwoWay });
            _directionFilter = new ComboBox() { ItemsSource = new string[] { "All", "Input", "Output" } };
            _directionFilter.SetBinding(Selector.SelectedIndexProperty, new Binding("DirectionFilter") { Mode = BindingMode.TwoWay });
            _nameFilter = new TextBox() { MinWidth = 120 };
            _nameFilter.SetBinding(TextBox.TextProperty, new Binding("NameFilter") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var sortButton = new Button() { Content = "Apply sort order to file" };
            sortButton.Click += SortButton_Click;

            var filterBar = new StackPanel() { Orientation = Orientation.Horizontal };
            filterBar.Children.Add(new Label() { Content = "Type" });
            filterBar.Children.Add(_typeFilter);
            filterBar.Children.Add(new Label() { Content = "Direction" });
            filterBar.Children.Add(_directionFilter);
            filterBar.Children.Add(new Label() { Content = "Name" });
            filterBar.Children.Add(_nameFilter);
            filterBar.Children.Add(sortButton);

            var infoBar = new TextBlock() { Background = SystemColors.InfoBrush, Padding = new Thickness(4) };
            infoBar.SetBinding(TextBlock.TextProperty, "InfoBarText");
            infoBar.SetBinding(UIElement.VisibilityProperty, "InfoBarVisibility");

            // Rows are deleted through Delete, which removes their text; the grid's own delete
            // would only drop the row.
            _grid = new DataGrid() { AutoGenerateColumns = false, CanUserDeleteRows = false };
            _grid.SetBinding(ItemsControl.ItemsSourceProperty, "Signals");
            _grid.SetBinding(UIElement.IsEnabledProperty, "Enabled");
            _grid.BeginningEdit += Grid_BeginningEdit;
            _grid.RowEditEnding += Grid_RowEditEnding;
            _grid.InitializingNewItem += Grid_InitializingNewItem;
            var rowHeaderStyle = new Style(typeof(DataGridRowHeader));
            rowHeaderStyle.Setters.Add(new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(RowHeader_MouseDoubleClick)));
            _grid.RowHeaderStyle = rowHeaderStyle;

            var panel = new DockPanel();
            DockPanel.SetDock(filterBar, Dock.Top);
            DockPanel.SetDock(infoBar, Dock.Top);
            panel.Children.Add(filterBar);
            panel.Children.Add(infoBar);
            panel.Children.Add(_grid);
            Content = panel;

            // The grid's own event, so its columns find the view model as their owner's
            // DataContext when they are made.
            _grid.DataContextChanged += Grid_DataContextChanged;
        }

        /// <summary>
        /// The text editor of the same document; a double click on a row header shows the signal
        /// there.
        /// </summary>
        public TextEditorWindow TextEditorWindow { get; set; }

        public void Dispose()
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
                _vm.Dispose();
            }
        }

        /// <summary>
        /// Copies the selected rows as tab-separated text.
        /// </summary>
        public void Copy()
        {
            ApplicationCommands.Copy.Execute(null, _grid);
        }

        /// <summary>
        /// Pastes tab-separated text from the current cell on: fields go rightward through the
        /// shown columns, lines downward through the shown rows. An empty field leaves its cell
        /// as it is, and text past the last row or column is dropped.
        /// </summary>
        public void Paste()
        {
            // The cell being edited would overwrite what is pasted into its row.
            if (_vm == null || _vm.IsEditing || !Clipboard.ContainsText())
                return;

            List<CustomTextColumn> columns = _grid.Columns.OfType<CustomTextColumn>()
                                                          .Where(c => c.Visibility == Visibility.Visible)
                                                          .OrderBy(c => c.DisplayIndex)
                                                          .ToList();
            List<VmIOSignal> rows = _grid.Items.OfType<VmIOSignal>().ToList();
            int firstColumn = columns.IndexOf(_grid.CurrentCell.Column as CustomTextColumn);
            int firstRow = rows.IndexOf(_grid.CurrentCell.Item as VmIOSignal);
            if (firstColumn < 0 || firstRow < 0)
                return;

            string[] lines = Clipboard.GetText().TrimEnd('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length && firstRow + i < rows.Count; i++)
            {
                string[] fields = lines[i].TrimEnd('\r').Split('\t');
                for (int j = 0; j < fields.Length && firstColumn + j < columns.Count; j++)
                {
                    if (!String.IsNullOrWhiteSpace(fields[j]))
                        rows[firstRow + i][columns[firstColumn + j].CfgAttribute] = fields[j].Trim();
                }
            }
        }

        /// <summary>
        /// Deletes the selected signals. The view model deletes text only while the parse is up
        /// to date, so after one signal's text is deleted the others wait for the next Delete.
        /// </summary>
        public void Delete()
        {
            // While a row is edited, the Delete key belongs to its cell.
            if (_vm == null || _vm.IsEditing)
                return;

            foreach (VmIOSignal signal in _grid.SelectedItems.OfType<VmIOSignal>().ToList())
            {
                if (signal.IsNew)
                {
                    // A row not yet written has no text; its pending addition goes with it.
                    _vm.NewSignals.Remove(signal);
                    _vm.Signals.Remove(signal);
                }
                else
                {
                    _vm.DeleteInstance(signal);
                    // An edit still waiting must not be written over the deleted text.
                    if (!_vm.Signals.Contains(signal))
                        _vm.ModifiedSignals.Remove(signal);
                }
            }
        }

        private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
                _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = _grid.DataContext as VmIODataEditor;
            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
                CreateColumns();
            }
        }

        /// <summary>
        /// The view model announces a switch between the RW5 and RW6 attribute sets only through
        /// AttributeVisibility, so the columns are made again when AttributeDefs has changed.
        /// </summary>
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AttributeVisibility" && _vm.AttributeDefs != _columnDefs)
                CreateColumns();
        }

        private void CreateColumns()
        {
            _grid.Columns.Clear();
            foreach (VmCfgAttributeDef attrDef in _vm.AttributeDefs)
            {
                var column = new CustomTextColumn();
                // Added before CfgAttribute is set, so the column binds its visibility to the
                // view model at once.
                _grid.Columns.Add(column);
                column.CfgAttribute = attrDef.Name;
            }
            _columnDefs = _vm.AttributeDefs;
        }

        /// <summary>
        /// Edits are written to the document only when the row's edit has ended.
        /// </summary>
        private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            _vm.IsEditing = true;
        }

        private void Grid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // A new row that is given up is not added to the text.
            if (e.EditAction == DataGridEditAction.Cancel && e.Row.IsNewItem)
                _vm.NewSignals.Remove((VmIOSignal)e.Row.Item);
            _vm.IsEditing = false;
        }

        /// <summary>
        /// The grid's new row becomes a new signal, named before the user types into it.
        /// </summary>
        private void Grid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            _vm.AddInstance((VmIOSignal)e.NewItem);
        }

        /// <summary>
        /// Selects the signal's text in the text editor and brings that editor to the front.
        /// </summary>
        private void RowHeader_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var signal = ((FrameworkElement)sender).DataContext as VmIOSignal;
            // A row not yet written has no text to show.
            if (signal == null || signal.IsNew || TextEditorWindow == null)
                return;

            IEditorView view = TextEditorWindow.SyntaxEditor.ActiveView;
            view.Selection.SelectRange(new TextRange(signal.AstNode.StartOffset.Value, signal.AstNode.EndOffset.Value));
            view.Scroller.ScrollLineToVisibleMiddle();
            Window.ActiveWindow = TextEditorWindow;
            e.Handled = true;
        }

        /// <summary>
        /// Writes the grid's sort order to the file.
        /// </summary>
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null)
                return;
            // Every row is written, so a row still being edited is committed first, and the
            // filters are cleared, since rows hidden by a filter would be left out of the text.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            _typeFilter.SelectedIndex = 0;
            _directionFilter.SelectedIndex = 0;
            _nameFilter.Text = "";
            // The rewrite holds every row's values, so no edit or addition is left to write.
            if (_vm.ApplySortOrderToDocument())
            {
                _vm.ModifiedSignals.Clear();
                _vm.NewSignals.Clear();
            }
        }
    }
}
