using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Rapid;
using RobotStudio.UI.Rapid.Controls;
using Xunit;

/// <summary>
/// Robtarget adjustment after a tool change. Adjust itself runs each module through a RAPID
/// editor window, which needs WPF, so the two passes it makes over each line are run here
/// directly, with the state that the command and Adjust set up before them.
/// </summary>
public class RobtargetAdjustTests : ControllerTestBase
{
    const string Tools = "MODULE Tools\n"
        + "  PERS tooldata toolA:=[TRUE,[[0,0,100],[1,0,0,0]],[1,[0,0,1],[1,0,0,0],0,0,0]];\n"
        + "  PERS tooldata toolB:=[TRUE,[[0,0,200],[1,0,0,0]],[1,[0,0,1],[1,0,0,0],0,0,0]];\n"
        + "  CONST robtarget p10:=[[100,0,0],[1,0,0,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]]; ! home\n"
        + "ENDMODULE\n";

    readonly RobtargetAdjust _adjust = new RobtargetAdjust();

    object Call(string method, params object[] args)
    {
        var info = typeof(RobtargetAdjust).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
        return info.Invoke(_adjust, args);
    }

    void Set(string field, object value)
    {
        typeof(RobtargetAdjust).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_adjust, value);
    }

    async Task Start()
    {
        Task.AddModule("Tools", Tools);
        Select(ControllerObjectType.Module, "/RAPID/T_ROB1/Tools");
        await Click(Register("RobtargetAdjust", _adjust));
        Set("_robtargets", Call("GetAllRobTargets"));
        Set("_toAdjust", new Dictionary<string, RobSymbol>());
        Set("_used", new Dictionary<string, RobSymbol>());
        Set("_updateInstruction", true);
    }

    [Fact]
    public async Task ToolChangeRewritesTheMoveAndRecalculatesItsTarget()
    {
        await Start();
        Assert.IsType<RobtargetAdjustControl>(ToolControlServices.ActiveToolControl);
        Assert.True(_adjust.CheckTools("toolB", "toolA"));

        // p10 is declared in another module than the move, so it is found by its plain name.
        var args = new object[] { "MainModule", "toolA", "toolB", "    MoveL p10,v100,fine,toolA;" };
        Assert.True((bool)Call("ToolAdjustLine", args));
        Assert.Equal("    MoveL p10,v100,fine,toolB;", args[3]);

        var oldTool = (Matrix4)Call("GetToolTransform", "toolA");
        var newTool = (Matrix4)Call("GetToolTransform", "toolB");
        args = new object[] { "Tools", oldTool, newTool, "  CONST robtarget p10:=[[100,0,0],[1,0,0,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]]; ! home", false };
        Assert.True((bool)Call("ToolAdjustRobtarget", args));
        Assert.Equal("  CONST robtarget p10:=[[100,0,100],[1,0,0,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]]; ! home", args[3]);

        // A queued target whose value does not follow on its own line is reported, not skipped in silence.
        Logger.Messages.Clear();
        args = new object[] { "Tools", oldTool, newTool, "  CONST robtarget p10:=", false };
        Assert.False((bool)Call("ToolAdjustRobtarget", args));
        Assert.Contains(Logger.Messages, m => m.Severity == LogMessageSeverity.Error && m.Text.Contains("p10"));

        // Only the tool argument is renamed, not a work object whose name holds the tool's name.
        args = new object[] { "MainModule", "toolA", "toolB", "    MoveL p10,v100,fine,toolA\\WObj:=toolAFrame;" };
        Assert.True((bool)Call("ToolAdjustLine", args));
        Assert.Equal("    MoveL p10,v100,fine,toolB\\WObj:=toolAFrame;", args[3]);

        // Run again on the task node: the module of the earlier run is not preselected.
        Select(ControllerObjectType.Task, "/RAPID/T_ROB1");
        await Click(CommandBarButton.FromID("RobtargetAdjust"));
        Assert.Equal("<ALL>", ToolControlServices.ActiveToolControl.Controls.Find("comboModule", true)[0].Text);
    }

    [Fact]
    public async Task WorkObjectChangeRewritesOnlyTheWorkObjectArgument()
    {
        await Start();

        // The old work object's name also occurs in the tool's name.
        var args = new object[] { "MainModule", "Gun", "Gun2", "    MoveL p10,v100,fine,tGun\\WObj:=Gun;" };
        Assert.True((bool)Call("WobjAdjustLine", args));
        Assert.Equal("    MoveL p10,v100,fine,tGun\\WObj:=Gun2;", args[3]);
    }

    [Fact]
    public async Task LinesWithoutTheToolOrInCommentsStay()
    {
        await Start();

        var args = new object[] { "MainModule", "toolA", "toolB", "    MoveL p10,v100,fine,tool0;" };
        Assert.False((bool)Call("ToolAdjustLine", args));
        args = new object[] { "MainModule", "toolA", "toolB", "    ! MoveL p10,v100,fine,toolA;" };
        Assert.False((bool)Call("ToolAdjustLine", args));
        Assert.False(_adjust.CheckTools("toolA", "toolA"));
    }
}
