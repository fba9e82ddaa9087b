/*
 * Tests the program load and save commands. Files live under the connection's root folder, and the
 * file dialog is answered in advance with OK and chosen names, so no dialog is shown. Each test
 * registers one command, clicks it with the base class's Click and then compares the task's
 * modules, program name or written files with the expected text.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Rapid.Commands;
using Xunit;

/// <summary>The load and save commands against the stand-in controller's files.</summary>
public class FileCommandTests : ControllerTestBase
{
    const string Welding = "MODULE Welding\n  PROC weld()\n  ENDPROC\nENDMODULE\n";

    /// <summary>
    /// Presets OK and the names the next file dialog returns.
    /// </summary>
    static void Answer(params string[] fileNames)
    {
        ShellFileDialog.Answer = DialogResult.OK;
        ShellFileDialog.AnswerFileNames = fileNames;
    }

    /// <summary>
    /// Writes the file under &lt;root&gt;/local, creating the folder, and returns its full path for
    /// use as a dialog answer.
    /// </summary>
    string LocalFile(string name, string text)
    {
        string path = Path.Combine(Conn.RootFolder, "local", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task LoadModuleLoadsTheChosenFileAndReplacesOnlyWhenAsked()
    {
        var button = Register("ProgramLoadModule", new LoadModule());
        Answer(LocalFile("Welding.mod", Welding));

        await Click(button);
        Assert.Equal(Welding, Task.FindModule("Welding").Text);

        // The same file now holds seam instead of weld. With a module of that name already loaded,
        // No keeps the old text and Yes replaces it.
        File.WriteAllText(ShellFileDialog.AnswerFileNames[0], Welding.Replace("weld", "seam"));
        MessageBoxEx.Answer = MessageBoxExButtons.No;
        await Click(button);
        Assert.Equal(Welding, Task.FindModule("Welding").Text);

        MessageBoxEx.Answer = MessageBoxExButtons.Yes;
        await Click(button);
        Assert.Contains("PROC seam()", Task.FindModule("Welding").Text);
    }

    [Fact]
    public async Task LoadProgramReplacesTheProgram()
    {
        // Spare.mod sits in the folder but the program file lists only Welding.mod, one file name
        // per line, so only Welding is loaded and the program takes its name from the pgf file.
        LocalFile("Welding.mod", Welding);
        LocalFile("Spare.mod", Welding.Replace("Welding", "Spare"));
        Answer(LocalFile("Welding.pgf", "Welding.mod\n"));

        await Click(Register("ProgramLoadProgram", new LoadProgram()));

        Assert.Null(Task.FindModule("MainModule"));
        Assert.NotNull(Task.FindModule("Welding"));
        Assert.Null(Task.FindModule("Spare"));
        Assert.Equal("Welding", Task.ProgramName);
    }

    [Fact]
    public async Task SaveModuleAsWritesTheModuleText()
    {
        Select(ControllerObjectType.Module, "/RAPID/T_ROB1/MainModule");
        string file = Path.Combine(Conn.RootFolder, "local", "Saved.mod");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        Answer(file);

        await Click(Register("ProgramSaveModuleAs", new SaveModuleAs()));

        Assert.Equal(MainModule, File.ReadAllText(file));
    }

    [Fact]
    public async Task SaveModuleToCtrlWritesAControllerFile()
    {
        // An IRC5 controller is needed for saving to the controller; the relative answer
        // "HOME/MainModule.mod" lands under the connection's root folder.
        Root.ControllerType = ControllerType.IRC5;
        Select(ControllerObjectType.Module, "/RAPID/T_ROB1/MainModule");
        Answer("HOME/MainModule.mod");

        await Click(Register("ProgramSaveModuleToCtrl", new SaveModuleToCtrl()));

        Assert.Equal(MainModule, File.ReadAllText(Path.Combine(Conn.RootFolder, "HOME", "MainModule.mod")));
    }

    [Fact]
    public async Task SaveProgramAsNamesAnUnnamedProgramAfterItsFolder()
    {
        string folder = Path.Combine(Conn.RootFolder, "local", "Cell1");
        // The answer is a folder: the unnamed program takes the folder's name, and Cell1.pgf lists
        // the module file written beside it.
        Answer(folder);

        await Click(Register("ProgramSaveProgramAs", new SaveProgramAs()));

        Assert.Equal("Cell1", Task.ProgramName);
        Assert.Equal(new[] { "MainModule.mod" }, File.ReadAllLines(Path.Combine(folder, "Cell1.pgf")));
        Assert.Equal(MainModule, File.ReadAllText(Path.Combine(folder, "MainModule.mod")));
    }
}
