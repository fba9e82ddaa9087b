using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
    /// <summary> Dialog page asking for the name of the profiler's log file on the controller </summary>
    public class RapidSpyFileName : UserControl, IDialogPageAsync, IDialogPageBase
    {
        private RobControllerConnection _conn;
        private TextBox textBoxFileName;

        /// <summary> Constructor </summary>
        public RapidSpyFileName(RobControllerConnection conn)
        {
            _conn = conn;
            var label = new Label { Text = Resource.RapidProfilerSpyFileName, AutoSize = true };
            textBoxFileName = new TextBox { Width = RobotStudio.API.Internal.DpiSupport.Adjust(250, 0f) };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { label, textBoxFileName });
            Controls.Add(panel);

            textBoxFileName.TextChanged += (s, e) => CanApplyChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary> The file name, relative to the controller's HOME folder </summary>
        public string FileName
        {
            get { return textBoxFileName.Text; }
            set { textBoxFileName.Text = value; }
        }

        public string Caption => Resource.RapidProfiler + ": " + _conn.ControllerInfo.SystemName;

        public Bitmap Icon => null;

        public bool CanApply => !string.IsNullOrWhiteSpace(textBoxFileName.Text);

        public event EventHandler CanApplyChanged;

        public bool WaitForApply => false;

        /// <summary> The caller reads FileName once the dialog closes, so there is nothing to apply </summary>
        public Task<bool> ApplyAsync()
        {
            return Task.FromResult(true);
        }
    }
}
