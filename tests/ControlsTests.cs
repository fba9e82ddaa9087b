/*
 * Tests the RAPID editor controls. The profiler options page should write its text box and check
 * boxes into the options store on Apply. The new-module dialog, opened through the NewModule
 * command, should refuse a bad name with a visible error and create the module for a good one. The
 * dialog should also raise Activated when a form shows it.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Rapid;
using RobotStudio.UI.Rapid.Commands;
using RobotStudio.UI.Rapid.Controls;
using Xunit;

public class ControlsTests
{
  [Fact]
  public void ProfilerOptionsPageWritesItsValues()
  {
    var page = new RapidProfilerOptions();
    // Reset runs before the controls are edited. The first control is a panel with one text box
    // and two check boxes, which map in order to AlwaysAsk and AutoAnalyze.
    page.Reset();
    var panel = page.Controls[0];
    var fileName = panel.Controls.OfType<TextBox>().Single();
    var checks = panel.Controls.OfType<CheckBox>().ToArray();

    fileName.Text = "prof.log";
    checks[0].Checked = true;
    checks[1].Checked = true;
    // Editing sets Modified, and Apply clears it after writing the values.
    Assert.True(page.Modified);
    page.Apply();

    Assert.False(page.Modified);
    Assert.Equal("prof.log", Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName"));
    Assert.Equal(true, Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName.AlwaysAsk"));
    Assert.Equal(true, Options.GetValue("RobotStudio", "RapidProfiler.AutoAnalyze"));
  }

  [Fact]
  public async Task NewModuleDialogRefusesAnInvalidNameAndCreatesTheModule()
  {
    var conn = new RobControllerConnection();
    var task = conn.AddTask("T_ROB1");
    var controller = new ControllerObjectReference(conn, conn.ControllerInfo.SystemId, "Controller");
    SelectedObjects.Clear();
    SelectedObjects.Add(controller);
    var button = CommandBarButton.FromID("ProgramNewModule");
    new NewModule().Register(button);
    string refusal = null;
    DialogBox.Answer = null;
    DialogBox.User = page =>
    {
      // The user types a name that is refused, then a good one, and presses OK.
      var dialog = (NewModuleControl)page;
      // The error provider is read from a private field by its name, so renaming that field breaks
      // this test.
      var errors = (ErrorProvider)typeof(NewModuleControl).GetField("errorProvider1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
      var name = dialog.Controls.OfType<TextBox>().Single();
      // A name starting with a digit is refused and blocks applying; "First" is accepted.
      name.Text = "1st";
      Assert.False(dialog.CanApply);
      refusal = errors.GetError(name);
      name.Text = "First";
      Assert.True(dialog.CanApply);
    };
    try
    {
      await button.Execute();
    }
    finally
    {
      DialogBox.User = null;
    }

    // The refusal text is the resource format filled with the refused name.
    Assert.Equal(string.Format(Resource.NON_VALID_MODULE_NAME, "1st"), refusal);
    Assert.NotNull(task.FindModule("First"));
  }

  [Fact]
  public void NewModuleDialogIsActivatedWhenItsDialogShowsIt()
  {
    // The lookups return finished tasks with null, so the dialog needs no controller here.
    var dialog = new NewModuleControl("T_ROB1", name => Task.FromResult<string>(null), (name, attributes) => Task.FromResult<string>(null));
    bool activated = false;
    dialog.Activated += (s, e) => activated = true;

    using (var form = new Form())
    {
      form.Controls.Add(dialog);
      // Activated is expected while the form is shown, before the using block disposes the form.
      form.Show();
    }

    Assert.True(activated);
  }
}
