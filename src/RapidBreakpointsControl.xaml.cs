/*
 * Hosts a list of RAPID breakpoints whose view model is created once and set as the data context.
 * The host's delete command is enabled while rows are selected, and it runs an asynchronous
 * removal whose task is handed back to the host. Double-clicking a row opens the breakpoint's
 * module in an editor and moves the caret to the breakpoint. The refresh button asks the view
 * model to reload.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Interaktionslogik für RapidBreakpointsControl.xaml
    /// </summary>
    public partial class RapidBreakpointsControl : UserControl, IDelayLoadedWindowControl
    {
        /// <summary>
        /// Created in the constructor and never replaced, so the XAML bindings and the refresh
        /// button always act on the same instance.
        /// </summary>
        VmRapidBreakpoints _vm;

        public RapidBreakpointsControl()
        {
            InitializeComponent();

            _vm = new VmRapidBreakpoints();
            this.DataContext = _vm;
        }

        /// <summary>
        /// Only the delete command is routed here, and both command handlers ignore any other id.
        /// </summary>
        public string[] GetSubscribedCommands()
        {
            return new string[] { CommandId.EditDelete };
        }

        public void OnExecuteCommand(DRAVEVIO.Robotics.RobotStudio.Environment.ExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case CommandId.EditDelete:
                    // Storing the task in CompletionTask lets the host observe when the
                    // asynchronous removal finishes and whether it fails.
                    e.CompletionTask = RemoveSelectedBreakpoints();
                    break;
            }
        }

        public void OnUpdateCommand(DRAVEVIO.Robotics.RobotStudio.Environment.UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case CommandId.EditDelete:
                    // This is evaluated on every UI update, so the command follows the current
                    // selection.
                    e.Enabled = _listView.SelectedItems.Count > 0;
                    break;
            }
        }

        /// <summary>
        /// Selected rows are grouped by connection so that each controller is handled inside one
        /// Rapid mastership scope. Within a group every breakpoint is cleared, and then the
        /// debugger reloads breakpoints once per distinct task. Example: three selected breakpoints
        /// on one controller, two on task A and one on task B, give one mastership scope, three
        /// clear calls and two updates.
        /// </summary>
        async Task RemoveSelectedBreakpoints()
        {
            // remove breakpoints per connection, and make sure we are able to 
            // get mastership to do this

            var tasks = from b in _listView.SelectedItems.OfType<VmBreakpoint>()
                        group b by b.Connection;

            foreach (var grp in tasks)
            {
                var conn = grp.Key;

                // Clearing breakpoints needs Rapid mastership, and the lambda runs while it is
                // held. Groups are awaited one after another, never in parallel.
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
                {
                    var toRemove = _listView.SelectedItems.OfType<VmBreakpoint>().ToArray();

                    foreach (var bp in grp)
                    {
                        // A failing clear is logged and the loop goes on, so one bad breakpoint
                        // neither stops the rest nor skips the debugger refresh below.
                        try
                        {

                            await conn.Rapid.ClearBreakpoint(bp.Task, bp.Module, bp.RobPos);

                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogException(ex);
                        }
                    }

                    // The refresh runs after all clears, so each task's breakpoint list is
                    // reloaded once in its final state.
                    foreach (var taskName in grp.Select(bp => bp.Task).Distinct())
                    {
                        await RapidDebugger.GetDebugger(conn).UpdateBreakpoints(taskName);
                    }
                });
            }
        }

        /// <summary>
        /// Nothing happens when the breakpoint's connection is not connected. Because the method is
        /// async void, a failure after the await is caught and logged below rather than left
        /// unobserved.
        /// </summary>
        private async void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var bp = fe?.DataContext as VmBreakpoint;
            if (bp != null && bp.Connection.IsConnected)
            {
                try
                {
                    // The URL names only the task and module, for example /RAPID/T/M. The exact
                    // spot inside the module comes from RobPos below.
                    string url = string.Format("/RAPID/{0}/{1}", bp.Task, bp.Module);
                    TextEditorWindow wnd = await RapidEditorPresenter.OpenFromUrl(bp.Connection, url, true);

                    if (wnd != null)
                    {
                        // Converts the controller's position into a position in the opened editor
                        // document.
                        TextPosition tp = wnd.SyntaxEditor.Document.TranslateRobPos(bp.RobPos);

                        RapidEditorPresenter.SetCaretPosition(wnd.SyntaxEditor, tp);
                        DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = wnd;

                        // The event is marked handled only when a window opened. If the window is
                        // null, the click continues to bubble.
                        e.Handled = true;
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                    // ignore errors
                }
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _vm.ForceRefresh();
        }
    }
}
