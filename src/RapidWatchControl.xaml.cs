/*
 * WPF control showing a grid of watched RAPID variables, bound to the shared VmRapidWatch
 * instance. A dispatcher timer refreshes the listed entries every 1.5 seconds, skipping rows in
 * edit and, on the timer path, entries whose connection is low bandwidth. The host takes
 * GetSubscribedCommands, then calls OnUpdateCommand to enable or check each command and
 * OnExecuteCommand to run copy, paste, delete, select all, clear, refresh and the auto-refresh
 * toggle. Entries are added by pasting names or by dropping text from a RAPID editor, where a data
 * declaration becomes a symbol tied to its controller connection.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Text.RegularExpressions;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using System.Windows.Threading;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Interaction logic for RapidWatchControl.xaml
    /// </summary>
    public partial class RapidWatchControl : UserControl, IDelayLoadedWindowControl
    {
        public RapidWatchControl()
        {
            InitializeComponent();
            // Every instance of the control shares the same view model, so their lists are the
            // same.
            DataContext = VmRapidWatch.Instance;
            _watchGrid.PreviewKeyUp += _watchGrid_PreviewKeyUp;
            _watchGrid.MouseRightButtonUp += _watchGrid_MouseRightButtonUp;
            // Auto-refresh is on from construction; the RapidWatchWindowAutoRefresh command flips
            // it.
            UpdateTimer = new DispatcherTimer();
            UpdateTimer.Interval = TimeSpan.FromMilliseconds(1500);
            UpdateTimer.Start();
            // Passing false keeps low-bandwidth connections out of the periodic refresh.
            UpdateTimer.Tick += delegate { UpdateValues(false); };
        }

        /// <summary>
        /// Readable so the auto-refresh command can report IsEnabled as its checked state.
        /// </summary>
        public DispatcherTimer UpdateTimer { get; private set; }

        /// <summary>
        /// With the keyboard menu key there is no mouse position, so the menu opens at the centre
        /// of the selected row's container.
        /// </summary>
        private void _watchGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Apps)
            {
                 // item we want the cnt menu to be active for
                object item = _watchGrid.SelectedItem;
                if (item != null)
                {
                    var field = _watchGrid.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                    if (field != null)
                    {
                         Point location = field.PointToScreen(new Point(field.DesiredSize.Width / 2, field.DesiredSize.Height / 2));
                        // context menu select
                        UIEnvironment.ShowContextMenu(new object[] {"VmRapidWatchItem"}, (int)location.X, (int)location.Y);
                    }
                }
            }
        }

        

        /// <summary>
        /// The menu opens at the mouse position converted to screen coordinates. It needs a
        /// selected item whose row container exists.
        /// </summary>
        private void _watchGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // item we want the cnt menu to be active for
            object item = _watchGrid.SelectedItem;

            if (item != null && _watchGrid.ItemContainerGenerator.ContainerFromItem(item) is UIElement)
            {
                Point pos = PointToScreen(e.GetPosition(this));
                // context menu select
                UIEnvironment.ShowContextMenu(new object[] { "VmRapidWatchItem" }, (int)pos.X, (int)pos.Y);
            }
        }

        /// <summary>
        /// A row with no generated container counts as not editing.
        /// </summary>
        public bool IsEditing(VmRapidWatchItem item)
        {
            var row = _watchGrid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;

            if (row == null)
            {
                return false;
            }

            return row.IsEditing;
        }
        /// <summary>
        /// Entries with a null Name and rows in edit are left untouched. Entries with no connection
        /// are always updated.
        /// </summary>
        private void UpdateValues(bool includeLowBandwidth)
        {
            var items = _watchGrid.Items.OfType<VmRapidWatchItem>()
                .Where(itm => itm.Name != null && !IsEditing(itm)).ToArray();

            foreach (var vmRapidWatchItem in items)
            {
                if (includeLowBandwidth
                    || vmRapidWatchItem.Connection == null
                    || !vmRapidWatchItem.Connection.LowBandwidthConnection)
                {
                    vmRapidWatchItem.Update();
                }
            }
        }

        #region IDelayLoadedWindowControl Members

        /// <summary>
        /// Command ids that OnUpdateCommand and OnExecuteCommand handle.
        /// </summary>
        public string[] GetSubscribedCommands()
        {
            return new[] { "EditCopy", "EditPaste", "EditDelete", "EditSelectAll", "RapidWatchWindowClear", "ViewRefresh",
                "RapidWatchWindowAutoRefresh" };
        }

        public void OnUpdateCommand(UpdateCommandUIEventArgs e)
        {
            // Without a VmRapidWatch data context, no command state is changed.
            var item = this.DataContext as VmRapidWatch;

            if (item == null)
            {
                return;
            }

            switch (e.Id)
            {
                case "EditCopy":
                    e.Enabled = _watchGrid.SelectedItems.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null)
                        .Any();
                    break;
                case "EditPaste":
                    // Enabled for any clipboard text; the names are only parsed when the command
                    // runs.
                    e.Enabled = !string.IsNullOrEmpty(Clipboard.GetText());
                    break;
                case "EditDelete":
                    e.Enabled = _watchGrid.SelectedItems.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null)
                        .Any();
                    break;
                case "EditSelectAll":
                case "RapidWatchWindowClear":
                case "ViewRefresh":
                    e.Enabled = _watchGrid.Items.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null)
                        .Any();
                    break;
                case "RapidWatchWindowAutoRefresh":

                    // Enabled when at least one named entry would be refreshed by the timer;
                    // Checked mirrors the timer.
                    var ilst = _watchGrid.Items.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null);
                    e.Enabled = ilst
                        .Any(itm => itm.Connection == null || !itm.Connection.LowBandwidthConnection);
                    e.Checked = UpdateTimer.IsEnabled;
                    break;

            }
        }

        public void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            var item = this.DataContext as VmRapidWatch;

            if (item == null)
            {
                return;
            }

            switch (e.Id)
            {
                case "EditCopy":
                    {
                        // Entries with a null or empty Name are left out of the copy.
                        var list = _watchGrid.SelectedItems.OfType<VmRapidWatchItem>()
                            .Where(itm => !string.IsNullOrEmpty(itm.Name));
                        var sb = new StringBuilder();
                        foreach (var selectedItem in list)
                        {
                            // Name, value, type and source are tab-separated. Pasting such a line
                            // back adds only its first word: "reg1\t5\tnum\tsrc" adds "reg1".
                            string line = string.Format("{0}\t{1}\t{2}\t{3}", 
                                selectedItem.Name, selectedItem.Value, selectedItem.Type, selectedItem.Source);
                            sb.AppendLine(line);
                        }
                        Clipboard.SetText(sb.ToString());
                        break;
                    }
                case "EditPaste":
                    if (!string.IsNullOrEmpty(Clipboard.GetText()))
                    {
                        // Empty lines are dropped by RemoveEmptyEntries.
                        foreach (string line in Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The split is on any non-word character, so spaces, tabs and dots all
                            // end the name.
                            string[] words = Regex.Split(line, "\\W");
                            if (words.Length != 0)
                            {
                                item.AddName(words[0]);
                            }
                        }
                    }
                    break;
                case "EditDelete":
                    // ToArray takes a copy first, because removing items changes the selection
                    // being enumerated.
                    foreach (var itm in _watchGrid.SelectedItems.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null)
                        .ToArray())
                    {
                        item.Items.Remove(itm);
                    }
                    break;
                case "EditSelectAll":
                    _watchGrid.SelectAll();
                    break;
                case "RapidWatchWindowClear":
                    // Only named entries are removed; the copy keeps removal from changing the
                    // enumerated Items.
                    foreach (var vmRapidWatchItem in _watchGrid.Items.OfType<VmRapidWatchItem>()
                        .Where(itm => itm.Name != null)
                        .ToArray())
                    {
                        item.Items.Remove(vmRapidWatchItem);
                    }
                    break;
                case "ViewRefresh":
                    item.UpdateValues();
                    break;
                case "RapidWatchWindowAutoRefresh":
                    // Toggling IsEnabled stops or restarts the ticks without replacing the timer.
                    UpdateTimer.IsEnabled = !UpdateTimer.IsEnabled;
                    break;
            }
        }

        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            VmRapidWatch v = this.DataContext as VmRapidWatch;
            if (v != null)
                v.UpdateValues();
        }

        /// <summary>
        /// Lets one click both select and act on a cell, through the shared grid helper.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WpfDataGridUtils.DataGridSingleClickToSelectHandler(sender, e);
        }

        /// <summary>
        /// Only drops that carry a text editor snapshot range are handled; plain text from
        /// elsewhere is ignored. Any exception is logged and not rethrown.
        /// </summary>
        private void _watchGrid_Drop(object sender, DragEventArgs e)
        {
            try
            {
                var varName = e.Data.GetData(typeof(string)) as string;  // var text that got dropped

                if (string.IsNullOrEmpty(varName))
                {
                    return;
                }
                
                if (e.Data.GetDataPresent("TextEditor.SnapshotRange"))  // drop source is a textEditor
                {
                    var wvm = DataContext as VmRapidWatch;


                    var sr = (TextSnapshotRange)e.Data.GetData("TextEditor.SnapshotRange");
                    
                    // The code context is taken at the end of the dragged range, where the dropped
                    // word ends.
                    var ctx = RapidCodeContext.Create(new TextSnapshotOffset(sr.Snapshot, sr.EndOffset));
                    
                    // A data declaration whose token text equals the dropped text is added as a
                    // symbol. If the task context has no controller connection, nothing is added.
                    if (ctx != null && ctx.TokenText == varName && ctx.Symbol is RapidSymbolDataDeclaration)
                    {
                        RobControllerConnection conn = sr.Snapshot.Document.RapidTaskContext().RobControllerConnection;
                        if (conn != null)
                        {
                            wvm.AddSymbol(conn, ctx.Symbol);
                        }
                    }
                    else if (RapidLanguageUtils.IsValidRapidName(varName))
                    {
                        // Any other valid RAPID name is added by name only.
                        wvm.AddName(varName);
                    }
                }

            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }
    }
}
