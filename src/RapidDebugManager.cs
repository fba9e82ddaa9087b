/*
 * Builds a RAPID task on a controller and reports the result in the log, then lets the user jump
 * from a reported build error to its place in the editor. CheckProgram runs the build while
 * holding the Rapid mastership resource. On failure it fetches the last build errors and localized
 * message texts, and logs each error as a RapidBuildLogMessage that carries the connection and the
 * error. The static constructor subscribes to Logger.MessageActivated, so activating one of those
 * messages opens the module by URL and moves the caret to the error's line and column.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Represents a message on the Log tab with additional build log error message.
    /// </summary>
    public class RapidBuildLogMessage : LogMessage
    {
        /// <summary> Gets the build message. </summary>
        public RobBuildErrorMsg BuildMessage { get; private set; }
        /// <summary>
        /// Controller the error came from; the activation handler reopens the module through this
        /// same connection.
        /// </summary>
        public RobControllerConnection Connection { get; private set; }

        public RapidBuildLogMessage(RobControllerConnection conn, RobBuildErrorMsg buildMessage, string text) : base(text, LogMessageSeverity.Error)
        {
            Connection = conn;
            BuildMessage = buildMessage;
        }

        /// <summary>
        /// Always true, so every build error message is offered for activation; RapidDebugManager's
        /// MessageActivated handler does the navigation.
        /// </summary>
        public override bool CanActivate
        {
            get { return true; }
        }
    }

    public static class RapidDebugManager
    {
        /// <summary>
        /// Runs once, before the class is first used (for example the first CheckProgram call); the
        /// handler is never unsubscribed.
        /// </summary>
        static RapidDebugManager()
        {
            Logger.MessageActivated += Logger_LogMessageActivated;
        }

        /// <summary>
        /// Build and report build errors in editor, task pane and log output.
        /// </summary>
        /// <returns>True if OK, false if error</returns>
        public static async Task<bool> CheckProgram(RobControllerConnection conn, string taskName, bool alwaysShowOutput, bool showInfoMessages = true)
        {
            // For system "Sys1" and task "T_ROB1" this gives "Sys1/RAPID/T_ROB1"; it is used only
            // in the start and summary messages.
            string url = $"{conn.ControllerInfo.SystemName}/RAPID/{taskName}";
                    
            // log message
            if (showInfoMessages)
                Logger.AddMessage(new LogMessage(string.Format(Resource.RapidCheckProgramStarted, url), "Rapid", LogMessageSeverity.Information));

            // Starts empty and ERR_NONE, so if the build succeeds the checks after the mastership
            // block see no errors.
            var errors = Enumerable.Empty<RobBuildErrorMsg>();
            RobRapidError errorType = RobRapidError.ERR_NONE;
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
            {
                // The assignment inside the condition keeps the build result in errorType for the
                // summary after the mastership block.
                if ((errorType = await conn.Rapid.Build(taskName)) != RobRapidError.ERR_NONE)
                {
                    errors = await conn.Rapid.GetLastBuildErrors(taskName);

                    // get localized message
                    var texts = await conn.GetRetained().LocalizedTexts.ElogTexts;

                    foreach (var err in errors)
                    {
                        // Each error's text is formatted like "Sys1/RAPID/T_ROB1/MainModule(12,5):
                        // Title(123): description". The module part is dropped when ModuleName is
                        // empty, the title's trailing periods are trimmed, and newlines in the
                        // description become spaces so the message stays on one line.
                        var msg = await texts.GetMessageBody(err.ElogMsg);

                        // make message to scroll to if user double click
                        string logMessage = string.Format("{0}({1},{2}): {3}({4}): {5}",
                            conn.ControllerInfo.SystemName + "/RAPID/" + err.TaskName + (string.IsNullOrEmpty(err.ModuleName) ? "" : "/" + err.ModuleName),
                            err.Pos.Line,
                            err.Pos.Column,
                            msg.Title.TrimEnd('.'),
                            err.ElogMsg.Number.ToString(),
                            msg.Description.Replace(Environment.NewLine, " "));

                        Logger.AddMessage(new RapidBuildLogMessage(conn, err, logMessage));
                    }
                }
            });

            // ERR_PATH_SYNTAX selects the syntax-error summary and any other error code selects
            // the semantic one. errors.Count() enumerates the fetched error sequence again.
            if (errorType != RobRapidError.ERR_NONE)
            {
                Logger.AddMessage(new LogMessage(string.Format(errorType == RobRapidError.ERR_PATH_SYNTAX ? Resource.RapidCheckProgramSyntaxErrors : Resource.RapidCheckProgramSemanticErrors, url, errors.Count()), "Rapid", LogMessageSeverity.Error), true);
                return false;
            }
            else if (showInfoMessages)
                Logger.AddMessage(new LogMessage(string.Format(Resource.RapidCheckProgramNoneError, url), "Rapid", LogMessageSeverity.Success), alwaysShowOutput);

            return true;
        }

        /// <summary>
        /// An async void event handler cannot pass exceptions back to the Logger, so everything is
        /// caught and logged here.
        /// </summary>
        private static async void Logger_LogMessageActivated(object sender, LogMessageActivatedEventArgs e)
        {
            try
            {
                RapidBuildLogMessage lgMsg = e.Message as RapidBuildLogMessage;
                if (lgMsg == null)
                    return;

                // Unlike the log text, this URL has no system name; the controller is chosen by
                // passing lgMsg.Connection instead.
                string url = $"/RAPID/{lgMsg.BuildMessage.TaskName}/{lgMsg.BuildMessage.ModuleName}";
                var win = await RapidEditorPresenter.OpenFromUrl(lgMsg.Connection, url, true);
                if (win != null)
                {
                    win.SyntaxEditor.Focus();
                    TextPosition pos = new TextPosition(Math.Max(lgMsg.BuildMessage.Pos.Line - 1, 0), Math.Max(lgMsg.BuildMessage.Pos.Column - 1, 0));
                    RapidEditorPresenter.SetCaretPosition(win.SyntaxEditor, pos);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }
    }
}
