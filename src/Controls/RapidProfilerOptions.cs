using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
    /// <summary> Options page for the RAPID profiler </summary>
    public class RapidProfilerOptions : UserControl, IOptionsPage
    {
        private bool _modified;
        private TextBox textBoxSpyFileName;
        private CheckBox checkBoxAlwaysAsk;
        private CheckBox checkBoxAutoAnalyze;

        /// <summary> Constructor </summary>
        public RapidProfilerOptions()
        {
            var label = new Label { Text = Resource.RapidProfilerSpyFileName, AutoSize = true };
            textBoxSpyFileName = new TextBox { Width = RobotStudio.API.Internal.DpiSupport.Adjust(250, 0f) };
            checkBoxAlwaysAsk = new CheckBox { Text = Resource.RapidProfilerAlwaysAsk, AutoSize = true };
            checkBoxAutoAnalyze = new CheckBox { Text = Resource.RapidProfilerAutoAnalyze, AutoSize = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { label, textBoxSpyFileName, checkBoxAlwaysAsk, checkBoxAutoAnalyze });
            Controls.Add(panel);

            textBoxSpyFileName.TextChanged += (s, e) => _modified = true;
            checkBoxAlwaysAsk.CheckedChanged += (s, e) => _modified = true;
            checkBoxAutoAnalyze.CheckedChanged += (s, e) => _modified = true;
        }

        /// <summary> ID of option page </summary>
        public string Id
        {
            get { return "RapidProfiler"; }
        }

        /// <summary> Title of option page </summary>
        public string Caption
        {
            get { return Resource.RapidProfiler; }
        }

        /// <summary> Option page description </summary>
        public string Description
        {
            get { return Resource.RapidProfiler; }
        }

        /// <summary> Group caption </summary>
        public string GroupCaption
        {
            get { return Resource.RoboticsGroup; }
        }

        /// <summary> Options page control </summary>
        public Control PageControl
        {
            get { return this; }
        }

        /// <summary> Indicates whether options page is modified or not </summary>
        public bool Modified
        {
            get { return _modified; }
        }

        /// <summary> Apply changes </summary>
        public void Apply()
        {
            Options.SetValue("RobotStudio", "RapidProfiler.SpyFileName", textBoxSpyFileName.Text);
            Options.SetValue("RobotStudio", "RapidProfiler.SpyFileName.AlwaysAsk", checkBoxAlwaysAsk.Checked);
            Options.SetValue("RobotStudio", "RapidProfiler.AutoAnalyze", checkBoxAutoAnalyze.Checked);
            _modified = false;
        }

        /// <summary> Reset to current settings </summary>
        public void Reset()
        {
            textBoxSpyFileName.Text = (string)Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName");
            checkBoxAlwaysAsk.Checked = (bool)Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName.AlwaysAsk");
            checkBoxAutoAnalyze.Checked = (bool)Options.GetValue("RobotStudio", "RapidProfiler.AutoAnalyze");
            // Setting the controls above raises the handlers that set _modified.
            _modified = false;
        }

        /// <summary> Set default values </summary>
        public void SetDefault()
        {
            textBoxSpyFileName.Text = (string)Options.GetDefaultValue("RobotStudio", "RapidProfiler.SpyFileName");
            checkBoxAlwaysAsk.Checked = (bool)Options.GetDefaultValue("RobotStudio", "RapidProfiler.SpyFileName.AlwaysAsk");
            checkBoxAutoAnalyze.Checked = (bool)Options.GetDefaultValue("RobotStudio", "RapidProfiler.AutoAnalyze");
            _modified = false;
        }

        /// <summary> Check for errors </summary>
        public bool HasErrors()
        {
            return false;
        }
    }
}
