/*
 * Tests the RAPID profiler commands against a RobControllerConnection. Each test sets the spy file
 * name option, registers command buttons with a RapidProfiler, then adds the controller and makes
 * it the only selected object before executing a button. Results are read from the connection's
 * SpyFile, from the buttons' enabled state, from Logger and from the grid of the profiler control
 * opened for the connection.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Rapid.Commands;
using RobotStudio.UI.Rapid.Controls;
using Xunit;

public class ProfilerTests
{
  public ProfilerTests()
  {
    // No message loop runs here, so continuations must not be posted to a Windows Forms one.
    WindowsFormsSynchronizationContext.AutoInstall = false;
  }

  [Fact]
  public async Task AnalyzeShowsTheTimePerInstructionLargestFirst()
  {
    var conn = new RobControllerConnection();
    Directory.CreateDirectory(Path.Combine(conn.RootFolder, "HOME"));
    // The fields are tab-separated: task, routine, instruction, start time, state and end time.
    // The blank line adds no row.
    File.WriteAllLines(Path.Combine(conn.RootFolder, "HOME", "spy.log"), new[]
    {
      "T_ROB1\tmain\tMoveL p10, v100, fine, tool0;\t0\tREADY\t40",
      "T_ROB1\tmain\tWaitTime 0.1;\t40\tREADY\t140",
      "",
      "T_ROB1\tmain\tMoveL p10, v100, fine, tool0;\t140\tREADY\t180",
      "T_ROB1\tCount\treg1 := reg1 + 1;\t180\tREADY\t200",
    });
    // The log was written to HOME under the connection's RootFolder, which is where the analyze
    // command must find the file named by this option.
    Options.SetValue("RobotStudio", "RapidProfiler.SpyFileName", "spy.log");
    var button = CommandBarButton.FromID("RapidProfilerAnalyze");
    new RapidProfiler().Register(button);
    var controller = new ControllerObjectReference(conn, conn.ControllerInfo.SystemId, "Controller");
    ControllerManager.AddController(controller);
    SelectedObjects.Clear();
    SelectedObjects.Add(controller);

    await button.Execute();

    // Finds the profiler window opened for this connection among all UI windows.
    var ctrl = UIEnvironment.Windows.Select(w => w.Control).OfType<RAPIDProfilerCtrl>().Single(c => c.ControllerConnection == conn);
    var rows = ctrl.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
      .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray();
    // Rows are sorted by summed time, and both MoveL lines merge into one row of 40+40=80 ms. The
    // first value is that row's share of all logged time, 200 ms (100+80+20), so WaitTime gets
    // 100/200 = 50.0. The last value is the routine's total: main has 40+100+40 = 180 and Count
    // has 20.
    Assert.Equal(new[]
    {
      "T_ROB1|main|WaitTime 0.1;|READY|" + string.Format("{0:0.0} [{1:0.0} ms]|{2:0.0} ms", 50.0, 100.0, 180.0),
      "T_ROB1|main|MoveL p10, v100, fine, tool0;|READY|" + string.Format("{0:0.0} [{1:0.0} ms]|{2:0.0} ms", 40.0, 80.0, 180.0),
      "T_ROB1|Count|reg1 := reg1 + 1;|READY|" + string.Format("{0:0.0} [{1:0.0} ms]|{2:0.0} ms", 10.0, 20.0, 20.0),
    }, rows);
  }

  [Fact]
  public async Task StartAndStopRunTheSpyAndALowMemoryMessageStopsIt()
  {
    var conn = new RobControllerConnection();
    Options.SetValue("RobotStudio", "RapidProfiler.SpyFileName", "spy.log");
    Options.SetValue("RobotStudio", "RapidProfiler.AutoAnalyze", false);
    var profiler = new RapidProfiler();
    var start = CommandBarButton.FromID("RapidProfilerStart");
    var stop = CommandBarButton.FromID("RapidProfilerStop");
    profiler.Register(start);
    profiler.Register(stop);
    var controller = new ControllerObjectReference(conn, conn.ControllerInfo.SystemId, "Controller");
    ControllerManager.AddController(controller);
    SelectedObjects.Clear();
    SelectedObjects.Add(controller);

    // Stop stays disabled until a spy runs.
    Assert.False(stop.UpdateUI().Enabled);
    await start.Execute();
    // Starting sets the spy file to the option value prefixed with "ctrl:". Stop then clears it
    // and enables start again.
    Assert.Equal("ctrl:spy.log", conn.Rapid.SpyFile);
    Assert.False(start.UpdateUI().Enabled);

    await stop.Execute();
    Assert.Null(conn.Rapid.SpyFile);
    Assert.True(start.UpdateUI().Enabled);

    // The controller's "memory low" message stops a running spy.
    await start.Execute();
    // Cleared so that Single below sees only the message logged on stop.
    Logger.Messages.Clear();
    (await conn.GetRetained().EventLog).Add(2, 179);
    // The event added to the retained event log stops the spy and logs exactly one message.
    Assert.Null(conn.Rapid.SpyFile);
    Assert.Equal(RobotStudio.UI.Rapid.Resource.RAPID_PROFILER_STOPPED_MEMORY_LOW, Logger.Messages.Single().Text);

    // The spy needs controller version 5.14 or later.
    conn.ControllerInfo.Version = new System.Version(5, 13, 0);
    // With version 5.13 the start button is disabled.
    Assert.False(start.UpdateUI().Enabled);
  }

  [Fact]
  public async Task LoadDataRefusesALineWithoutItsTimes()
  {
    string path = Path.GetTempFileName();
    File.WriteAllText(path, "T_ROB1\tmain\tMoveL p10, v100, fine, tool0;\t0\tREADY\n");
    var ctrl = new RAPIDProfilerCtrl(new RobControllerConnection());

    // The line has five fields and lacks its end time, so LoadData throws.
    await Assert.ThrowsAsync<RAPIDProfilerParseException>(() => ctrl.LoadData(path, "spy.log"));
  }
}
