/*
 * Displays the shared search result set and turns keyboard, mouse and host commands into actions
 * on it. A change to the result collection only sets a flag, and the columns are resized on the
 * next idle event, so a burst of added results costs one resize. Return, a double-click or the
 * open command pass the selected item to the search manager to go to its code location. The Apps
 * key and a right-click open the result context menu. Copy, select all and clear are also served
 * here.
 */
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Interaktionslogik för SearchResultsControl.xaml
    /// </summary>
    public partial class SearchResultsControl : UserControl, IDelayLoadedWindowControl
    {
        /// <summary>
        /// Set by the collection handler and reset in UIEnvironment_Idle. While it is true, a
        /// column resize is pending.
        /// </summary>
        bool _resizeColumns = false;

        public SearchResultsControl()
        {
            InitializeComponent();

            // The result set is a single shared instance, so every instance of this control shows
            // the same items.
            this.DataContext = VmSearchResultSet.Instance;

            // The handler only raises the flag, so many changes in a row collapse into one resize
            // on the next idle event.
            VmSearchResultSet.Instance.Items.CollectionChanged +=
                (s, e) =>
                {
                    _resizeColumns = true;
                };

            UIEnvironment.Idle += UIEnvironment_Idle;

            _listView.PreviewKeyUp += _listView_PreviewKeyUp;
            _listView.MouseRightButtonUp += SearchResultsControl_MouseRightButtonUp;
        }

        void _listView_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The Apps key opens the context menu centred on the selected row. No menu appears
            // when there is no selected row or its container has not been generated.
            if (e.Key == Key.Apps)
            {
                var item = _listView.SelectedItem as VmSearchResultItem;
                if (item != null)
                {
                    var lvi = _listView.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                    if (lvi != null)
                    {
                        // Half of DesiredSize gives the row's centre in its own coordinates, which
                        // is converted to screen pixels. For example, a 300 by 20 row maps its
                        // point (150, 10).
                        Point p = lvi.PointToScreen(new Point(lvi.DesiredSize.Width / 2, lvi.DesiredSize.Height / 2));
                        UIEnvironment.ShowContextMenu(new object[] { ContextId.SearchResultItem }, (int)p.X, (int)p.Y);
                    }
                }
            }
            else if (e.Key == Key.Return)
            {
                var item = _listView.SelectedItem as VmSearchResultItem;
                if (item != null)
                {
                    // go to code location
                    RapidSearchManager.SelectItem(item);
                }
            }
        }

        void SearchResultsControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = _listView.SelectedItem as VmSearchResultItem;
            // The menu appears at the cursor, but only when a selected row with a generated
            // container exists. A right-click with nothing selected shows nothing.
            if (item != null && _listView.ItemContainerGenerator.ContainerFromItem(item) is UIElement)
            {
                // The cursor position is taken relative to this control and converted to screen
                // pixels, which the host menu expects.
                Point p = this.PointToScreen(e.GetPosition(this));
                UIEnvironment.ShowContextMenu(new object[] { ContextId.SearchResultItem }, (int)p.X, (int)p.Y);
            }
        }

        void UIEnvironment_Idle(object sender, EventArgs e)
        {
            if (_resizeColumns)
            {
                _resizeColumns = false;
                // Runs once per batch of collection changes, because the flag is cleared before
                // resizing.
                RobotStudio.API.Internal.WpfUtils.ResizeListViewColumns(_listView);
            }
        }

        void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The sender is the row container, and its DataContext is the result item.
            var item = ((ListViewItem)sender).DataContext as VmSearchResultItem;
            if (item != null)
            {
                // go to code location
                RapidSearchManager.SelectItem(item);
            }
        }

        public string[] GetSubscribedCommands()
        {
            return new string[]{ CommandId.ResultsWindowOpen, CommandId.EditCopy, CommandId.EditSelectAll,
                                    CommandId.ResultsWindowClear};
        }

        /// <summary>
        /// Open and copy need a selected row. Select all and clear need at least one result.
        /// </summary>
        public void OnUpdateCommand(UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case CommandId.ResultsWindowOpen:
                case CommandId.EditCopy:
                    var item = _listView.SelectedItem as VmSearchResultItem;
                    e.Enabled = item != null;
                    break;

                case CommandId.EditSelectAll:
                case CommandId.ResultsWindowClear:
                    e.Enabled = VmSearchResultSet.Instance.Items.Count > 0;
                    break;
            }
        }

        public void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case CommandId.ResultsWindowOpen:
                    // go to code location
                    RapidSearchManager.SelectItem(_listView.SelectedItem as VmSearchResultItem);
                    break;

                case CommandId.EditCopy:
                    StringBuilder sb = new StringBuilder();

                    foreach (var item in _listView.SelectedItems.OfType<VmSearchResultItem>())
                    {
                        var s = String.Format("{0}:{1}  {2}", item.Location, item.Line, item.Text);
                        sb.Append(s);
                        sb.Append("\r\n");
                    }

                    Clipboard.SetText(sb.ToString());
                    break;

                case CommandId.EditSelectAll:
                    _listView.SelectAll();
                    break;

                case CommandId.ResultsWindowClear:
                    // This clears the shared set, so every instance of this control empties.
                    VmSearchResultSet.Instance.Items.Clear();
                    RapidDataEditor.RapidDataEditorWindow.ClearUnusedSymbols();
                    break;
            }
        }
    }
}
