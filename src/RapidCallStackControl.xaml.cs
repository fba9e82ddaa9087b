/*
 * Shows the RAPID call stack of the view model's connection and keeps the view model told whether
 * the control is visible. Double-clicking an activation record opens its routine in an editor and
 * puts the caret at the start of the record's line. The refresh button asks the view model to
 * reload. No host commands are handled.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Text.Searching;
using ActiproSoftware.Text;
using System.Threading.Tasks;
using RobotStudio.Services.Rapid;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Interaktionslogik för RapidCallStackControl.xaml
    /// </summary>
    public partial class RapidCallStackControl : UserControl, IDelayLoadedWindowControl
    {
        VmRapidCallStack _vm;

        public RapidCallStackControl()
        {
            InitializeComponent();

            _vm = new VmRapidCallStack();
            this.DataContext = _vm;

            // Visibility is pushed to the view model on every change, so it knows whether the
            // stack is currently on screen.
            this.IsVisibleChanged += RapidCallStackControl_IsVisibleChanged;
        }

        void RapidCallStackControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _vm.IsVisible = this.IsVisible;
        }

        public string[] GetSubscribedCommands()
        {
            // An empty list means the host routes no commands here, which is why the two command
            // handlers below are empty.
            return new string[] { };
        }

        public void OnExecuteCommand(DRAVEVIO.Robotics.RobotStudio.Environment.ExecuteCommandEventArgs e)
        {
        }

        public void OnUpdateCommand(DRAVEVIO.Robotics.RobotStudio.Environment.UpdateCommandUIEventArgs e)
        {
        }
        
        private async void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var record = fe?.DataContext as VmActivationRecord;
            // The connection comes from the view model, not from the record, and double-click does
            // nothing while it is null.
            if (record != null && _vm.Connection != null)
            {
                try
                {
                    // The URL also names the routine, for example /RAPID/T/M/R, so the editor
                    // opens at that routine.
                    string url = string.Format("/RAPID/{0}/{1}/{2}", record.Task, record.Module, record.Routine);
                    TextEditorWindow wnd = await RapidEditorPresenter.OpenFromUrl(_vm.Connection, url, true);

                    if (wnd != null)
                    {
                        // Line is stored as text and parsed here. A non-numeric value throws, and
                        // the catch below logs it. Column 1 puts the caret at the start of the
                        // line.
                        TextPosition tp = wnd.SyntaxEditor.Document.TranslateRobPos(new RobPos(int.Parse(record.Line), 1));

                        RapidEditorPresenter.SetCaretPosition(wnd.SyntaxEditor, tp);
                        DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = wnd;

                        // Marked handled only after a window opened and the caret was placed.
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
