/*
 * Draws a 22-pixel strip at the left of a RAPID editor view that shows breakpoint,
 * disabled-breakpoint, program-pointer and motion-pointer icons, and toggles a breakpoint on the
 * clicked line. OnRender asks the document's IRapidIndicatorProvider service for the indicators
 * and, on its first pass with a provider, binds the margin to the document's task context and that
 * controller's debugger. An idle handler polls the debugger's stop-at-breakpoints flag and keeps
 * one subscription to the retained task's pointer events, whose handler redraws and scrolls the
 * matching editor window to the program pointer. Cleanup runs when the margins are destroyed or
 * the editor unloads, and removes the view, idle, task and debugger subscriptions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins.Implementation;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Rapid.Commands;
using RobotStudio.UI.Controller;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Rapid;
using System.Windows.Media.Imaging;
using Math = System.Math;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// A SyntaxEditor margin that display various Indicators like src level break points, 
    /// Motion pointer, PCP etc.
    /// </summary>
    public class IndicatorMargin : System.Windows.FrameworkElement, IEditorViewMargin
    {
        #region Private data

        /// <summary>
        /// The view this margin belongs to, and the source of the document, view lines and viewport
        /// used for drawing and hit testing.
        /// </summary>
        IEditorView _view;

        /// <summary>
        /// Task context of the document, set lazily on the first render that finds an indicator
        /// provider and cleared by Cleanup; the idle and click handlers do nothing while it is
        /// null.
        /// </summary>
        RapidTaskContext _taskCtx;

        /// <summary>
        /// Retained task whose PCP and motion pointer events are subscribed; the idle handler keeps
        /// it in step with the controller's current task object.
        /// </summary>
        RobRetainedRapidTask _retainedRapidTask;

        /// <summary>
        /// Debugger whose BreakpointsChanged event is subscribed, kept so Cleanup can unsubscribe
        /// from the same instance.
        /// </summary>
        RapidDebugger _debugger;

        /// <summary>
        /// One image per RapidIndicatorType, indexed by the enum value and shared by all margins.
        /// </summary>
        static BitmapImage[] _indicatorImages;

        #endregion

        #region Construction
        static IndicatorMargin()
        {
            // Sized by RapidIndicatorType.Last, so Last must stay after every drawable type, and
            // each drawable type needs an image loaded below.
            _indicatorImages = new BitmapImage[(int)RapidIndicatorType.Last];

            var image = new BitmapImage(new Uri("pack://application:,,,/RobotStudio.UI.Rapid;component/WpfImages/Breakpoint.png"));
            // Freezing makes the image immutable, so the one instance can be shared by every
            // margin and used from any thread.
            image.Freeze();
            _indicatorImages[(int)RapidIndicatorType.Breakpoint] = image;

            image = new BitmapImage(new Uri("pack://application:,,,/RobotStudio.UI.Rapid;component/WpfImages/BreakpointDisabled.png"));
            image.Freeze();
            _indicatorImages[(int)RapidIndicatorType.BreakpointDisabled] = image;

            image = new BitmapImage(new Uri("pack://application:,,,/RobotStudio.UI.Rapid;component/WpfImages/MotionPointer.png"));
            image.Freeze();
            _indicatorImages[(int)RapidIndicatorType.MotionPointer] = image;

            image = new BitmapImage(new Uri("pack://application:,,,/RobotStudio.UI.Rapid;component/WpfImages/ProgramPointerYellow.png"));
            image.Freeze();
            _indicatorImages[(int)RapidIndicatorType.ProgramPointer] = image;
        }

        public IndicatorMargin(IEditorView view)
        {
            _view = view;

            // 22 pixels leaves 4 pixels on either side of the 14-pixel indicator icons.
            Width = 22;

            // The view events drive redraws and teardown, and the idle event drives polling of
            // controller state; Cleanup removes these again.
            _view.MarginsDestroyed += new EventHandler(OnViewMarginsDestroyed);
            _view.TextAreaLayout += new EventHandler<TextViewTextAreaLayoutEventArgs>(OnViewTextAreaLayout);

            _view.SyntaxEditor.Unloaded += new RoutedEventHandler(SyntaxEditor_Unloaded);

            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Idle += new EventHandler(UIEnvironment_Idle);
        }

        /// <summary>
        /// Runs on each UI idle pass to poll state that raises no event here: a change in the
        /// debugger's StopAtBreakpoints flag triggers a redraw, because the provider then switches
        /// between enabled and disabled breakpoint images.
        /// </summary>
        private void UIEnvironment_Idle(object sender, EventArgs e)
        {
            if (_taskCtx != null && _taskCtx.RobControllerConnection != null)
            {
                var debugger = RapidDebugger.GetDebugger(_taskCtx.RobControllerConnection);
                if (debugger.StopAtBreakpoints != _stopAtBreakpoints)
                {
                    _stopAtBreakpoints = debugger.StopAtBreakpoints;
                    InvalidateVisual();
                }

                var newTask = _taskCtx.RobControllerConnection.GetRetained()
                                     .Rapid.Tasks[_taskCtx.TaskUrl.TaskName];

                // Subscribes only when no task is held; when the controller's object differs, the
                // old one is unsubscribed and cleared, so the new task is picked up on the
                // following idle pass.
                if (_retainedRapidTask == null)
                {
                    if (newTask != null)
                    {
                        // Both pointer events share one handler, which redraws and follows the
                        // program pointer.
                        newTask.PCPChanged += new EventHandler(retainedTask_PCPChanged);
                        newTask.MotionPointerChanged += new EventHandler(retainedTask_PCPChanged);
                        _retainedRapidTask = newTask;
                    }
                }
                else if (_retainedRapidTask != newTask)
                {
                        // Removing with a new delegate works because delegates with the same
                        // target and method compare equal.
                        _retainedRapidTask.PCPChanged -= new EventHandler(retainedTask_PCPChanged);
                        _retainedRapidTask.MotionPointerChanged -= new EventHandler(retainedTask_PCPChanged);
                        _retainedRapidTask = null;
                }
            }
        }

        /// <summary>
        /// Fixed key identifying this margin in the view's margin collection.
        /// </summary>
        string ActiproSoftware.Text.Utility.IKeyedObject.Key
        {
            get
            {
                return "IndicatorMargin";
            }
        }

        #endregion

        private void OnViewMarginsDestroyed(object sender, EventArgs e)
        {
            Cleanup();
        }

        private void SyntaxEditor_Unloaded(object sender, RoutedEventArgs e)
        {
            Cleanup();
        }

        /// <summary>
        /// Shared by both teardown events and may run twice, which is harmless because removing a
        /// handler that is not attached has no effect and the null checks skip fields already
        /// cleared.
        /// </summary>
        private void Cleanup()
        {
            _view.MarginsDestroyed -= new EventHandler(OnViewMarginsDestroyed);
            _view.TextAreaLayout -= new EventHandler<TextViewTextAreaLayoutEventArgs>(OnViewTextAreaLayout);
            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Idle -= new EventHandler(UIEnvironment_Idle);

            if (_retainedRapidTask != null)
            {
                _retainedRapidTask.PCPChanged -= new EventHandler(retainedTask_PCPChanged);
                _retainedRapidTask.MotionPointerChanged -= new EventHandler(retainedTask_PCPChanged);
                _retainedRapidTask = null;
            }

            if (_debugger != null)
            {
                _debugger.BreakpointsChanged -= Debugger_BreakpointsChanged;
                _debugger = null;
            }

            if (_taskCtx != null)
            {
                // With the context cleared, the click handler returns early.
                _taskCtx = null;
            }
        }

        /// <summary>
        /// Redraws after each text area layout so icons follow their lines; a margin that is not
        /// visible skips the work.
        /// </summary>
        private void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            try
            {
                // Paints the light grey background over the whole margin before the icons.
                dc.DrawRectangle(_backBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));

                // Without an indicator provider service on the document only the background is
                // drawn.
                var indicatorProvider = _view.SyntaxEditor.Document.GetServices<IRapidIndicatorProvider>().FirstOrDefault();
                if (indicatorProvider != null)
                {
                    // The task context and debugger subscription are bound here, on the first
                    // render with a provider, rather than in the constructor; if the document has
                    // no context yet, the next render tries again.
                    if (_taskCtx == null)
                    {
                        _taskCtx = _view.SyntaxEditor.Document.RapidTaskContext();
                        if (_taskCtx != null && _taskCtx.RobControllerConnection != null)
                        {
                            _debugger = RapidDebugger.GetDebugger(_taskCtx.RobControllerConnection);
                            _debugger.BreakpointsChanged += new EventHandler(Debugger_BreakpointsChanged);
                        }
                    }

                    foreach (RapidIndicator ind in indicatorProvider.GetIndicators(_view))
                    {
                        // Indicator lines are document lines; GetViewLine maps each to the view
                        // line showing it, and lines the view reports as invisible are skipped.
                        var viewLine = _view.GetViewLine(new TextPosition(ind.Line, 0));
                        if (viewLine.Visibility != TextViewLineVisibility.Invisible)
                        {
                            // Centres the icon in the margin and on its line: with a width of 22
                            // and a line from y=100 to y=116 the centre is (11, 108), so the
                            // 14-pixel rectangle spans x 4 to 18 and y 101 to 115.
                            var point = new Point(ActualWidth / 2, viewLine.Bounds.Top + viewLine.Bounds.Height / 2);
                            dc.DrawImage(_indicatorImages[(int)ind.Type], new Rect(point.X - ProgramPointerMarginSize / 2, point.Y - ProgramPointerMarginSize / 2, ProgramPointerMarginSize, ProgramPointerMarginSize));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing render is logged once rather than on every redraw, and whatever was
                // drawn before the failure stays.
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// Toggles a breakpoint on the clicked line. Nothing happens until a render has bound a
        /// task context with a connection, or when the controller refuses debug access or the
        /// operating mode and credentials do not allow it; refusal reasons go to the log.
        /// </summary>
        protected override async void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            try
            {
                if (_taskCtx == null ||
                   _taskCtx.RobControllerConnection == null)
                {
                    return;
                }

                // check first the availability of the debug ctrls from the controller
                string notAvailabilityReason = "";
                if (!ControllerCommandHelper.CheckCtrlAvailability(_taskCtx.RobControllerConnection, "UAS_RAPID_DEBUG",
                                                                    true, true, false, out notAvailabilityReason, false, true))
                {
                    Logger.AddMessage(notAvailabilityReason);
                    return;
                }


                if (!ToggleBreakPoints.CheckIfCommandEnabledDueToOperatingModeAndCredentials(_taskCtx.RobControllerConnection, ref notAvailabilityReason))
                {
                    Logger.AddMessage(notAvailabilityReason);
                    return;
                }

                var doc = _view.SyntaxEditor.Document;
                var taskName = _taskCtx.TaskUrl.TaskName;
                var moduleName = doc.GetControllerModuleName();

                // The mouse Y is taken relative to the margin and shifted by the text area
                // viewport top into view coordinates; BestFit picks the nearest view line, whose
                // start line is used.
                var line = _view.GetViewLine(e.GetPosition(VisualElement).Y - _view.TextAreaViewportBounds.Top, LocationToPositionAlgorithm.BestFit).StartPosition.Line;

		var source = doc.GetControllerSnapshot();
                // Builds an offset at the start of the clicked line in the document's current
                // snapshot.
                var position = new TextSnapshotOffset(_view.SyntaxEditor.Document.CurrentSnapshot, _view.SyntaxEditor.Document.CurrentSnapshot.PositionToOffset(new TextPosition(line, 0)));
                position.TranslateTo(source);

                // Awaited inside the try, so failures of the asynchronous toggle reach the
                // handlers below instead of escaping the async void method.
                await ToggleBreakPoints.MasterShipToggleBreakPoint(_taskCtx.RobControllerConnection, taskName, doc, position);
            }
            catch (RobApiException robEx)
            {
                // Controller API errors are logged with the controller type; any other error goes
                // to the general log.
                RobApiLogger.LogRobApiException(null, _taskCtx.RobControllerConnection.ControllerInfo.Type, robEx);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Redraws when the debugger's set of breakpoints changes.
        /// </summary>
        private void Debugger_BreakpointsChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Handles both PCP and motion pointer changes: it redraws the margin, then scrolls to the
        /// program pointer, even when only the motion pointer moved.
        /// </summary>
        private void retainedTask_PCPChanged(object sender, EventArgs e)
        {
            this.InvalidateVisual();

            FollowProgramPointer(_taskCtx, _retainedRapidTask.PCP);
        }


        /// <summary>
        /// Brings the program pointer line into view in the editor window showing the pointer's
        /// module. It returns silently when there is no context or pointer, no document for the
        /// module, no open visible window for it, no connection, or when the debugger is not
        /// following the program pointer for this task; errors are logged.
        /// </summary>
        private static void FollowProgramPointer(RapidTaskContext taskCtx, RobPCP pcp)
        {
            try
            {
                if (taskCtx == null || pcp == null)
                {
                    return;
                }

                if (!(taskCtx.GetDocumentFromControllerModuleName(pcp.ModuleName) is IEditorDocument doc))
                {
                    return;
                }

                var view =
                    UIEnvironment.Windows.OfType<TextEditorWindow>().FirstOrDefault(w => w.SyntaxEditor.Document == doc);
                if (view == null)
                {
                    return;
                }

                if (!view.Visible)
                {
                    return;
                }

                var connection = taskCtx.RobControllerConnection;
                if (connection == null)
                {
                    return;
                }

                var taskName = taskCtx.TaskUrl.TaskName;
                if (!RapidDebugger.GetDebugger(connection).IsProgramPointerFollowed(taskName))
                {
                    return;
                }

                // Converts the controller's pointer position into a document position.
                var pos = RapidDocumentUtils.TranslateRobPos(doc, pcp.Range.StartPos);
                var line = pos.Line;

                // Activates the window's tab so the scrolled view is the one shown.
                if (!view.ActiveTab)
                {
                    view.ActiveTab = true;
                }

                var pv = view.SyntaxEditor.ActiveView;
                var snapshot = pv.CurrentSnapshot;
                var offset = new TextSnapshotOffset(snapshot, snapshot.PositionToOffset(pos));
                // Expands any collapsed outlining region around the pointer so its line becomes a
                // visible view line.
                doc.OutliningManager.EnsureExpanded(offset);
                var viewLines = pv.VisibleViewLines;

                var firstLine = viewLines.First().StartPosition.Line;
                var lastLine = viewLines.Last().EndPosition.Line;
                if (line < firstLine)
                {
                    var scrollLine = Math.Max(line - 1, 0);
                    pv.FirstVisiblePosition = new TextPosition(scrollLine, 0);
                }
                else if (line >= lastLine)
                {
                    var lineCount = lastLine - firstLine;
                    var scrollLine = line - Math.Max(lineCount / 2, 0);
                    pv.FirstVisiblePosition = new TextPosition(scrollLine, 0);
                }

                
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogException(exc);
            }
        }

        #region IEditorViewMargin Members
        /// <summary>
        /// Side of the square indicator icon, in pixels.
        /// </summary>
        private const int ProgramPointerMarginSize = 14;

        Brush _backBrush = new SolidColorBrush(Color.FromArgb(0xff, 240, 240, 240));

        /// <summary>
        /// Last seen StopAtBreakpoints value; starts true and is compared on each idle pass.
        /// </summary>
        private bool _stopAtBreakpoints = true;

        public System.Collections.Generic.IEnumerable<Ordering> Orderings
        {
            get
            {
                // Order before the line number commands
                return new Ordering[] {
                    new Ordering("Line Number", OrderPlacement.Before),
                    new Ordering("Selection", OrderPlacement.Before) };
            }
        }

        public EditorViewMarginPlacement Placement
        {
            get { return EditorViewMarginPlacement.Left; }
        }

        /// <summary>
        /// The margin is its own visual element; the click handler also measures mouse positions
        /// against it.
        /// </summary>
        public FrameworkElement VisualElement
        {
            get { return this; }
        }

        #endregion
    }

    /// <summary>
    /// A SyntaxEditor view margin factory for creating IndicatorMargins.
    /// </summary>
    public class IndicatorMarginFactory : IEditorViewMarginFactory
    {
        #region IEditorViewMarginFactory Members
        /// <summary>
        /// Each view gets its own margin, so subscriptions and cached task state are per view.
        /// </summary>
        public IEditorViewMarginCollection CreateMargins(IEditorView view)
        {
            EditorViewMarginCollection margins = new EditorViewMarginCollection();
            margins.Add(new IndicatorMargin(view));
            return margins;
        }
        #endregion
    }
}
