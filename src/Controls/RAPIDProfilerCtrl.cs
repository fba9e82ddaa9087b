using RobotStudio.Services.RobApi;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
    /// <summary>
    /// Shows a RAPID profiler log: the time spent in each instruction of each routine, largest
    /// first.
    /// </summary>
    /// <remarks>
    /// The log has one line per executed instruction, with six fields separated by tabs: task,
    /// routine, instruction text, start time in ms, status word (such as READY) and end time in
    /// ms. Blank lines are skipped.
    /// </remarks>
    class RAPIDProfilerCtrl : UserControl
    {
        private const int TimeColumn = 4;
        private const int RoutineTimeColumn = 5;
        private Label _summary;
        private DataGridView _grid;

        /// <summary> Constructor </summary>
        public RAPIDProfilerCtrl(RobControllerConnection conn)
        {
            ControllerConnection = conn;

            _summary = new Label { Dock = DockStyle.Top, AutoSize = true };
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            _grid.Columns.Add("Task", Resource.RapidProfilerColumnTask);
            _grid.Columns.Add("Routine", Resource.RapidProfilerColumnRoutine);
            _grid.Columns.Add("Instruction", Resource.RapidProfilerColumnInstruction);
            _grid.Columns.Add("Status", Resource.RapidProfilerColumnStatus);
            _grid.Columns.Add("Time", Resource.RapidProfilerColumnTime);
            _grid.Columns.Add("RoutineTime", Resource.RapidProfilerColumnRoutineTime);
            // The time columns hold text, so they sort by the time in them rather than as text.
            _grid.Columns[TimeColumn].SortMode = DataGridViewColumnSortMode.Programmatic;
            _grid.Columns[RoutineTimeColumn].SortMode = DataGridViewColumnSortMode.Programmatic;
            _grid.ColumnHeaderMouseClick += (s, e) =>
            {
                if (e.ColumnIndex == TimeColumn || e.ColumnIndex == RoutineTimeColumn)
                    _grid.Sort(new RowComparer(e.ColumnIndex));
            };

            Controls.Add(_grid);
            Controls.Add(_summary);
        }

        /// <summary> The connection whose log is shown </summary>
        public RobControllerConnection ControllerConnection { get; }

        /// <summary>
        /// Reads the log at localPath and shows it under the given name. A log that cannot be read
        /// leaves the shown rows as they were and throws RAPIDProfilerParseException.
        /// </summary>
        public async Task LoadData(string localPath, string name)
        {
            string text;
            using (var reader = new StreamReader(localPath))
            {
                text = await reader.ReadToEndAsync();
            }
            List<ProcItem> items = Parse(text);

            // One row per instruction, routine and status; TotalTime sums its executions and
            // SubTime is the time of its whole routine.
            double total = items.Sum(i => i.Time2 - i.Time1);
            List<ProcItem> rows = items
                .GroupBy(i => new { i.Task, i.Proc, i.Text, i.Ready })
                .Select(g =>
                {
                    ProcItem row = g.First().Clone();
                    row.TotalTime = g.Sum(i => i.Time2 - i.Time1);
                    row.Percent = total > 0 ? row.TotalTime * 100 / total : 0;
                    return row;
                })
                .ToList();
            foreach (ProcItem row in rows)
                row.SubTime = rows.Where(r => r.Task == row.Task && r.Proc == row.Proc).Sum(r => r.TotalTime);

            _summary.Text = string.Format(Resource.RapidProfilerLogSummary, name, total);
            _grid.Rows.Clear();
            foreach (ProcItem row in rows)
            {
                // RowComparer reads the time back from the "12.5 [40.0 ms]" and "40.0 ms" forms.
                _grid.Rows.Add(row.Task, row.Proc, row.Text, row.Ready,
                    string.Format("{0:0.0} [{1:0.0} ms]", row.Percent, row.TotalTime),
                    string.Format("{0:0.0} ms", row.SubTime));
            }
            _grid.Sort(new RowComparer(TimeColumn));
        }

        /// <summary> One ProcItem per instruction line, with its start and end in Time1 and Time2 </summary>
        private static List<ProcItem> Parse(string text)
        {
            var items = new List<ProcItem>();
            foreach (string line in text.Split('\n'))
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] fields = line.TrimEnd('\r').Split('\t');
                double time1, time2;
                if (fields.Length != 6
                    || !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out time1)
                    || !double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out time2))
                    throw new RAPIDProfilerParseException();
                items.Add(new ProcItem { Task = fields[0], Proc = fields[1], Text = fields[2], Time1 = time1, Ready = fields[4], Time2 = time2 });
            }
            return items;
        }
    }
}
