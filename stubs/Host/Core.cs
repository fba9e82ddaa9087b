// Stand-in for the host application's core services: output log, options, project and quantities (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.RobotStudio
{
    public enum LogMessageSeverity
    {
        Information,
        Warning,
        Error,
        Success,
    }

    public class LogMessage
    {
        public LogMessage(string text)
            : this(text, string.Empty, LogMessageSeverity.Information)
        {
        }

        public LogMessage(string text, LogMessageSeverity severity)
            : this(text, string.Empty, severity)
        {
        }

        public LogMessage(string text, string category, LogMessageSeverity severity)
        {
            Text = text;
            Category = category;
            Severity = severity;
        }

        public LogMessage(string text, string tooltip, string category, LogMessageSeverity severity, string link)
            : this(text, category, severity)
        {
            Tooltip = tooltip;
            Link = link;
        }

        public string Text { get; }
        public string Tooltip { get; }
        public string Category { get; }
        public string Link { get; }
        public LogMessageSeverity Severity { get; }

        // Whether the message does something when the user activates it.
        public virtual bool CanActivate => false;
    }

    public class LogMessageActivatedEventArgs : EventArgs
    {
        public LogMessageActivatedEventArgs(LogMessage message)
        {
            Message = message;
        }

        public LogMessage Message { get; }
    }

    // The output window: keeps every message it is given.
    public static class Logger
    {
        public static List<LogMessage> Messages { get; } = new List<LogMessage>();

        /// <summary>
        /// MessageActivated is never raised in this stub, whereas the host raises it when the user
        /// activates a message in the output window.
        /// </summary>
        public static event EventHandler<LogMessageActivatedEventArgs> MessageActivated;

        public static void AddMessage(string text)
        {
            AddMessage(new LogMessage(text));
        }

        public static void AddMessage(LogMessage message)
        {
            AddMessage(message, false);
        }

        /// <summary>
        /// activateOutputWindow is ignored here; in the host, true also brings the output window
        /// forward.
        /// </summary>
        public static void AddMessage(LogMessage message, bool activateOutputWindow)
        {
            Messages.Add(message);
        }
    }

    // The options store, in memory. Options that the plug-in reads with a cast have the host's default.
    public static class Options
    {
        static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        static readonly Dictionary<string, object> _defaults = new Dictionary<string, object>
        {
            { "RobotStudio/TextEditor.WrapLines", false },
            { "RobotStudio/TextEditor.ShowLineNumbers", true },
            { "RobotStudio/TextEditor.ShowRuler", false },
            { "RobotStudio/TextEditor.ShowWhitespace", false },
            { "RobotStudio/TextEditor.CompletionMode", true },
            { "RobotStudio/TextEditor.TabsToSpaces", true },
            { "RobotStudio/TextEditor.TabSize", 4 },
            { "RobotStudio/RapidEditor.AutoSave", false },
            { "RobotStudio/Program.ShowSyncDialogAfterLoad", false },
            { "RobotStudio/RapidProfiler.AutoAnalyze", false },
            { "RobotStudio/RapidProfiler.SpyFileName", "spy.log" },
            { "RobotStudio/RapidProfiler.SpyFileName.AlwaysAsk", false },
        };

        public static event EventHandler Changed;

        public static object GetValue(string section, string key)
        {
            object value;
            if (_values.TryGetValue(section + "/" + key, out value))
            {
                return value;
            }
            return GetDefaultValue(section, key);
        }

        public static object GetDefaultValue(string section, string key)
        {
            object value;
            _defaults.TryGetValue(section + "/" + key, out value);
            return value;
        }

        /// <summary>
        /// Values live in memory only and are lost when the process ends, unlike the host, which
        /// saves its options between sessions.
        /// </summary>
        public static void SetValue(string section, string key, object value)
        {
            _values[section + "/" + key] = value;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public static class Solution
    {
        public static string ActiveSolutionFolder { get; set; }
    }

    public class Project
    {
        public static Project ActiveProject { get; set; }

        /// <summary>
        /// Closed is never raised by this stub; the host raises it when the active project is
        /// closed.
        /// </summary>
        public event EventHandler Closed;
    }

    public static class Quantity
    {
        public static QuantityType Angle { get; } = new QuantityType();
    }

    public class QuantityType
    {
        public MeasuringUnit ActiveMeasuringUnit { get; } = new MeasuringUnit();
    }

    // The active unit is the SI unit, so values pass through unchanged.
    public class MeasuringUnit
    {
        public double ConvertFromSI(double value)
        {
            return value;
        }

        public double ConvertToSIFromDisplayString(string text)
        {
            return double.Parse(text, CultureInfo.CurrentCulture);
        }
    }

    // Tool controls are shown in the host's side pane; the stand-in keeps the one shown.
    public static class ToolControlServices
    {
        public static Control ActiveToolControl { get; private set; }

        public static void ShowToolControl(Control control, string id, string tabId)
        {
            ActiveToolControl = control;
        }

        public static void CloseActiveToolControl()
        {
            ActiveToolControl = null;
        }
    }
}

namespace DRAVEVIO.Robotics.RobotStudio
{
    public class ExceptionLogMessage : LogMessage
    {
        public ExceptionLogMessage(string text, Exception exception)
            : base(text, LogMessageSeverity.Error)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
