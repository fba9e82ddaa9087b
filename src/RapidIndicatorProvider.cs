/*
 * Lists the indicators the margin draws for a RAPID document: each breakpoint of the document's
 * module from the controller's debugger, then the retained task's program pointer and motion
 * pointer when they lie in this module. Controller positions are mapped to document lines with
 * RapidDocumentUtils.TranslateRobPos. Results are produced lazily, so controller state is read
 * each time the margin enumerates them.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Indicator type.
    /// </summary>
    public enum RapidIndicatorType
    {
        Breakpoint = 0,
        BreakpointDisabled,
        MotionPointer,
        ProgramPointer,
        /// <summary>
        /// Not an indicator: its value equals the number of real types and sizes the margin's image
        /// table.
        /// </summary>
        Last,
    }

    /// <summary>
    /// A RAPID editor indicator.
    /// </summary>
    public class RapidIndicator
    {
        /// <summary>
        /// Document line on which the indicator is drawn.
        /// </summary>
        public int Line { get; set; }

        public RapidIndicatorType Type { get; set; }
    }
    /// <summary>
    /// A document service that gets the breakpoints contained in the document.
    /// </summary>
    public class RapidIndicatorProvider : IRapidIndicatorProvider
    {
        public RapidIndicatorProvider()
        {
        }

        /// <summary>
        /// Gets all RapidIndicators for the passed in document.
        /// </summary>
        public IEnumerable<RapidIndicator> GetIndicators(IEditorView view)
        {
            var doc = view.SyntaxEditor.Document;
            var taskCtx = doc.RapidTaskContext();
            if (taskCtx != null &&
               taskCtx.RobControllerConnection != null)
            {
                var debugger = RapidDebugger.GetDebugger(taskCtx.RobControllerConnection);
                // All breakpoints share one image, chosen by whether the debugger currently stops
                // at breakpoints.
                var bpIndicatorType = debugger.StopAtBreakpoints ? RapidIndicatorType.Breakpoint : RapidIndicatorType.BreakpointDisabled;
                var moduleName = doc.GetControllerModuleName();
                foreach(var breakpoint in debugger.GetModuleBreakpoints(taskCtx.TaskUrl.TaskName, moduleName))
                {
                    var viewPos = RapidDocumentUtils.TranslateRobPos(doc, breakpoint.Range.StartPos);
                    yield return new RapidIndicator
                    {
                        Line = viewPos.Line,
                        Type = bpIndicatorType
                    };
                }

                // get program and motion pointers, they are separate from "normal" breakpoints
                var retainedTask = taskCtx.RobControllerConnection.GetRetained().Rapid.Tasks[taskCtx.TaskUrl.TaskName];
                if (retainedTask != null)
                {
                    // program pointer
                    var pcp = retainedTask.PCP;
                    // The program pointer is shown only when its module matches this document's
                    // module name, ignoring case, and its start line is greater than 0.
                    if (pcp != null && string.Equals(pcp.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) && pcp.Range.StartPos.Line > 0)
                    {
                        var viewPos = RapidDocumentUtils.TranslateRobPos(doc, pcp.Range.StartPos);
                        yield return new RapidIndicator
                        {
                            Line = viewPos.Line,
                            Type = RapidIndicatorType.ProgramPointer,
                        };
                    }

                    // motion pointer
                    pcp = retainedTask.MotionPointer;
                    // The motion pointer uses the same test, so both pointers can fall on one
                    // line; being yielded last, it is drawn over earlier icons on that line.
                    if (pcp != null && string.Equals(pcp.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) && pcp.Range.StartPos.Line > 0)
                    {
                        var viewPos = RapidDocumentUtils.TranslateRobPos(doc, pcp.Range.StartPos);
                        yield return new RapidIndicator
                        {
                            Line = viewPos.Line,
                            Type = RapidIndicatorType.MotionPointer,
                        };
                    }
                }
            }
        }
    }
}
