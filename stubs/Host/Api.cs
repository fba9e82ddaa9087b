// Stand-in for the host application's API for plug-ins: file templates and the compare-window hook (see README).
using System;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;

namespace RobotStudio.API.Internal
{
    public class FileTemplateType
    {
        public FileTemplateType(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; }
    }

    // A template of the host's "new file" menu.
    public class FileTemplate
    {
        public FileTemplate(string tag, FileTemplateType type, string text)
        {
            Tag = tag;
            Type = type;
            Text = text;
        }

        public string Tag { get; }

        public FileTemplateType Type { get; }

        public string Text { get; }

        public string InstantiateToText(string title)
        {
            return Text;
        }
    }

    // The host opens its compare windows through the function that a plug-in sets here:
    // (caption1, text1, caption2, text2, text type) to the window shown.
    public static class RobotStudioWindowsForwarder
    {
        public static Func<string, string, string, string, DiffTextType, Window> OnShowDiffWindow { get; set; }
    }
}

namespace RobotStudio.API.Internal
{
    // Sizes are given for the standard DPI, which the stand-in uses.
    public static class DpiSupport
    {
        public static int Adjust(int value, float offset)
        {
            return value;
        }
    }
}

namespace RobotStudio.API.Internal
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public static class TaskExtensions
    {
        // Waits for the task's result. On the UI thread, window messages are pumped meanwhile so
        // that the task's continuations there can run.
        public static T PumpingResult<T>(this Task<T> task)
        {
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
            {
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                }
            }
            return task.GetAwaiter().GetResult();
        }
    }
}
