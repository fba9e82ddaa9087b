/*
 * Tests the RAPID controller commands. The base class builds a connection with task T_ROB1 holding
 * MainModule and a root reference named "System". It also clears every preset dialog answer and
 * selects the task node. Each test registers a command on a button by id, clicks it through Click,
 * which first asserts that the update enabled it, and then checks the task's state. Dialog answers
 * and the selection are static, so a test only sets the answers it needs and relies on the base
 * constructor to clear them.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Rapid;
using RobotStudio.UI.Rapid.Commands;
using Xunit;

// The host, the selection and the dialogs are shared state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the host's part for the controller commands: a controller with one task and one
/// module, a node of it selected in the controller browser, and a command registered on its
/// button as Setup registers it.
/// </summary>
public abstract class ControllerTestBase
{
    /// <summary>
    /// Two routines: main, for the pointer-to-main test, and other, which the routine test selects.
    /// </summary>
    protected const string MainModule = "MODULE MainModule\n  PROC main()\n    MoveL p10,v100,fine,tool0;\n  ENDPROC\n  PROC other()\n  ENDPROC\nENDMODULE\n";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh connection and task.
    /// </summary>
    protected readonly RobControllerConnection Conn = new RobControllerConnection();
    protected readonly RobRetainedRapidTask Task;
    protected readonly ControllerObjectReference Root;

    protected ControllerTestBase()
    {
        Task = Conn.AddTask("T_ROB1");
        Task.AddModule("MainModule", MainModule);
        Root = new ControllerObjectReference(Conn, Conn.ControllerInfo.SystemId, "System");
        // Virtual by default; some derived tests switch to Physical or IRC5.
        Root.ControllerType = ControllerType.Virtual;
        // These answers are static and shared by every test, so each new instance clears them
        // before the test sets its own.
        ShellTaskDialog.Answer = null;
        DialogBox.Answer = null;
        DialogBox.User = null;
        ShellFileDialog.Answer = DialogResult.Cancel;
        MessageBoxEx.Answer = null;
        Select(ControllerObjectType.Task, "/RAPID/T_ROB1");
    }

    protected ControllerObjectReference Select(ControllerObjectType type, string url)
    {
        // The node hangs under the root reference, and its name is the last URL segment, so
        // "/RAPID/T_ROB1/MainModule/other" gives "other".
        var node = new ControllerObjectReference(Root, type, url, url.Split('/').Last());
        // Cleared first, so the new node is the only selected object.
        SelectedObjects.Clear();
        SelectedObjects.Add(node);
        return node;
    }

    protected static CommandBarButton Register(string id, CommandHandlerBase handler)
    {
        var button = CommandBarButton.FromID(id);
        handler.Register(button);
        return button;
    }

    /// <summary>Clicks the button as the host does: only when its update enabled it.</summary>
    protected static async Task Click(CommandBarButton button)
    {
        // The failure message names the button and the reason its update gave for disabling it.
        Assert.True(button.UpdateUI().Enabled, button.Id + " is disabled: " + button.DisabledReason);
        await button.Execute();
    }
}

public class ControllerCommandTests : ControllerTestBase
{
    [Fact]
    public async Task RapidStopStopsWhatTheDebuggerStartedAndStopAllEverySelectedTask()
    {
        var stop = Register("RapidStop", new RapidStop(false));
        var stopAll = Register("RapidStopAllSelected", new RapidStop(true));
        // Started directly on the connection rather than through the debugger, so the single stop
        // stays disabled, while stop-all still stops the task.
        await Conn.Rapid.StartExecution("T_ROB1", RobRegainMode.Continue, RobExecutionMode.Continuous, -3, false, true, false);
        Assert.False(stop.UpdateUI().Enabled);

        await Click(stopAll);
        Assert.Equal(RobExecutionState.Stopped, Task.ExecutionState);

        // Started through the debugger, so the single stop is now enabled and stops it.
        await RapidDebugger.GetDebugger(Conn).Start(RobExecutionMode.Continuous, new string[0]);
        await Click(stop);
        Assert.Equal(RobExecutionState.Stopped, Task.ExecutionState);
    }

    [Fact]
    public async Task RunModeButtonsSetAndShowTheExecutionCycle()
    {
        // Two instances of one command class; the button id decides the cycle, with SingleCycle
        // giving Once and Continuous giving Forever.
        var single = Register("ControllerRunModeSingleCycle", new RunMode());
        var continuous = Register("ControllerRunModeContinuous", new RunMode());

        await Click(single);
        Assert.Equal(RobRapidExecutionCycle.Once, Conn.GetRetained().Rapid.ExecutionCycle);
        // The checked state follows the current cycle, so only the clicked mode shows checked.
        Assert.True(single.UpdateUI().Checked);
        Assert.False(continuous.UpdateUI().Checked);

        await Click(continuous);
        Assert.Equal(RobRapidExecutionCycle.Forever, Conn.GetRetained().Rapid.ExecutionCycle);
    }

    [Fact]
    public async Task TaskButtonsActivateStartAndStopOnOlderControllers()
    {
        // Version 5.15 counts as an older controller: activate toggles the task's selection state,
        // starting from Selected, and start is disabled while the task is unselected.
        Conn.ControllerInfo.Version = new System.Version(5, 15, 0);
        var activate = Register("RapidTaskActive", new ActivateRapidTask());
        var start = Register("RapidTaskStart", new StartRapidTask());
        var stop = Register("RapidTaskStop", new StopRapidTask());

        await Click(activate);
        Assert.Equal(RobTaskSelectionState.Unselected, Task.SelectionState);
        Assert.False(start.UpdateUI().Enabled);
        await Click(activate);
        Assert.Equal(RobTaskSelectionState.Selected, Task.SelectionState);

        await Click(start);
        Assert.Equal(RobExecutionState.Running, Task.ExecutionState);
        await Click(stop);
        Assert.Equal(RobExecutionState.Stopped, Task.ExecutionState);

        // On version 6.0 start is disabled, and after the task is selected again the activate
        // button is hidden.
        Conn.ControllerInfo.Version = new System.Version(6, 0, 0);
        Assert.False(start.UpdateUI().Enabled);
        Select(ControllerObjectType.Task, "/RAPID/T_ROB1");
        Assert.False(activate.UpdateUI().Visible);
    }

    [Fact]
    public async Task SetProgramPointerToMainAsksFirstOnAVirtualController()
    {
        var button = Register("ProgramSetPPMain", new SetProgramPointerToMain());

        // No leaves the program pointer unset; Yes puts it in main.
        ShellTaskDialog.Answer = DialogResult.No;
        await Click(button);
        Assert.Null(Task.PCP);

        ShellTaskDialog.Answer = DialogResult.Yes;
        await Click(button);
        Assert.Equal("main", Task.PCP.RoutineName);
    }

    [Fact]
    public async Task SetProgramPointerToRoutineSetsItOnTheSelectedRoutine()
    {
        var button = Register("ProgramSetPPRoutine", new SetProgramPointerToRoutine());
        // Disabled while only the task is selected; selecting a routine node enables it and names
        // the routine.
        Assert.False(button.UpdateUI().Enabled);

        Select(ControllerObjectType.Routine, "/RAPID/T_ROB1/MainModule/other");
        await Click(button);

        Assert.Equal("other", Task.PCP.RoutineName);
        Assert.Equal("MainModule", Task.PCP.ModuleName);
    }

    [Fact]
    public async Task DeleteProgramUnloadsTheProgramOnlyWhenConfirmed()
    {
        // A system module is added so the test can show that deleting the program removes
        // MainModule and keeps modules marked Sys.
        Task.AddModule("Base", "MODULE Base(SYSMODULE)\nENDMODULE\n").Attributes = RobModuleAttributes.Sys;
        var button = Register("ProgramDeleteProgram", new DeleteProgram());

        ShellTaskDialog.Answer = DialogResult.No;
        await Click(button);
        Assert.NotNull(Task.FindModule("MainModule"));

        ShellTaskDialog.Answer = DialogResult.Yes;
        await Click(button);
        Assert.Null(Task.FindModule("MainModule"));
        Assert.NotNull(Task.FindModule("Base"));
    }

    [Fact]
    public async Task RenameProgramTakesTheNewNameAndRefusesInvalidOnes()
    {
        var button = Register("ProgramRenameProgram", new RenameProgram());
        string refusal = "";
        // Runs with the dialog page while it is shown: it validates a 33-character name, one more
        // than IsValidRapidName allows, and then sets the name to take.
        DialogBox.User = page =>
        {
            var rename = (RenameCtrl)page;
            refusal = rename.Validate(new string('x', 33));
            rename.NewName = "Welding";
        };

        await Click(button);

        Assert.Equal("Welding", Task.ProgramName);
        Assert.NotNull(refusal);
    }

    [Fact]
    public async Task IgnoreBreakpointsTogglesStoppingAtBreakpoints()
    {
        var button = Register("RapidIgnoreBreakpoints", new IgnoreBreakpoints());
        // Starts unchecked; one click makes the debugger stop ignoring nothing and checks the
        // button, so StopAtBreakpoints turns false.
        Assert.False(button.UpdateUI().Checked);

        await Click(button);

        Assert.False(RapidDebugger.GetDebugger(Conn).StopAtBreakpoints);
        Assert.True(button.UpdateUI().Checked);
    }

    [Fact]
    public async Task CheckProgramLogsTheStartAndTheResultOrEachError()
    {
        // The command's own update reads the editor windows, whose types need WPF; the check
        // itself is run as the command runs it for each task.
        Logger.Messages.Clear();

        // A program with no build errors logs a start message and a success message, both naming
        // the task by the path System/RAPID/T_ROB1.
        Assert.True(await RapidDebugManager.CheckProgram(Conn, "T_ROB1", true));

        var messages = Logger.Messages.Select(m => (m.Severity, m.Text)).ToList();
        Assert.Equal(new[]
        {
            (LogMessageSeverity.Information, string.Format(Resource.RapidCheckProgramStarted, "System/RAPID/T_ROB1")),
            (LogMessageSeverity.Success, string.Format(Resource.RapidCheckProgramNoneError, "System/RAPID/T_ROB1")),
        }, messages);

        Task.AddModule("Other", "MODULE Other\nENDMODULE\n");
        // Two build errors, in two modules. Each is expected as "<task path>/<module>(line,col): "
        // followed by its event-log domain and number and the number again in brackets, then a
        // summary with the error count, 2 here.
        Task.BuildErrors.Add(new RobBuildErrorMsg { TaskName = "T_ROB1", ModuleName = "MainModule", Pos = new RobPos(3, 11), ElogMsg = new RobEventLogMessage(3, 40504) });
        Task.BuildErrors.Add(new RobBuildErrorMsg { TaskName = "T_ROB1", ModuleName = "Other", Pos = new RobPos(1, 1), ElogMsg = new RobEventLogMessage(3, 40010) });
        Logger.Messages.Clear();

        // With the extra false argument, no start message is expected in this run.
        Assert.False(await RapidDebugManager.CheckProgram(Conn, "T_ROB1", true, false));

        messages = Logger.Messages.Select(m => (m.Severity, m.Text)).ToList();
        Assert.Equal(new[]
        {
            (LogMessageSeverity.Error, "System/RAPID/T_ROB1/MainModule(3,11): 3:40504(40504): "),
            (LogMessageSeverity.Error, "System/RAPID/T_ROB1/Other(1,1): 3:40010(40010): "),
            (LogMessageSeverity.Error, string.Format(Resource.RapidCheckProgramSemanticErrors, "System/RAPID/T_ROB1", 2)),
        }, messages);
    }

    [Fact]
    public async Task FollowAndUpdateProgramPointerButtons()
    {
        var follow = Register("ProgramFollowPP", new FollowProgramPointer());
        var update = Register("ProgramUpdatePP", new UpdateProgramPointer());

        await Click(follow);
        Assert.True(RapidDebugger.GetDebugger(Conn).IsProgramPointerFollowed("T_ROB1"));
        Assert.True(follow.UpdateUI().Checked);

        // On a low-bandwidth connection follow is disabled, while the update button can still be
        // clicked.
        Conn.LowBandwidthConnection = true;
        Assert.False(follow.UpdateUI().Enabled);
        await Click(update);
    }
}

public class RapidCommandHelperTests : ControllerTestBase
{
    [Fact]
    public void SelectedModuleComesFromTheRapidUrlOrTheSelectedModuleFile()
    {
        string module;
        // A module URL under RAPID gives the module name as its last segment.
        Assert.True(RapidCommandHelper.GetSelectedModuleName(Select(ControllerObjectType.Module, "/RAPID/T_ROB1/MainModule"), out module));
        Assert.Equal("MainModule", module);

        // With one task, a module file selected elsewhere on the controller names the module.
        Assert.True(RapidCommandHelper.GetSelectedModuleName(Select(ControllerObjectType.Module, "/HOME/Welding.mod"), out module));
        Assert.Equal("Welding", module);

        // With a second task, a module file no longer names a module of one task, so the call
        // returns false.
        Conn.AddTask("T_ROB2");
        Assert.False(RapidCommandHelper.GetSelectedModuleName(Select(ControllerObjectType.Module, "/HOME/Welding.mod"), out module));
    }
}
