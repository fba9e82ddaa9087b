/*
 * Tests the RAPID auto-save store on disk. Each test's files sit in a per-system, per-task folder
 * under the temp path, and their names carry change counts. The static constructor turns the
 * auto-save option on and initializes the manager once for the whole class. Each test instance
 * then registers its controller as physical, and Dispose removes it again. The second test reaches
 * private name-parsing methods by reflection and checks which file names give a change count.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Rapid;
using Xunit;

public class AutoSaveTests : ControllerTestBase, IDisposable
{
    /// <summary>
    /// Runs once for the class, before any instance constructor; the option is written before
    /// Initialize is called.
    /// </summary>
    static AutoSaveTests()
    {
        Options.SetValue("RobotStudio", "RapidEditor.AutoSave", true);
        RapidAutoSaveManager.Initialize();
    }

    public AutoSaveTests()
    {
        // Replaces the Virtual type the base constructor set, then registers the root reference
        // with the controller manager.
        Root.ControllerType = ControllerType.Physical;
        ControllerManager.AddController(Root);
    }

    public void Dispose()
    {
        ControllerManager.RemoveController(Root);
    }

    /// <summary>
    /// The task's store: temp path, then RobotStudio/AutoSave/&lt;system id&gt;/RAPID/T_ROB1.
    /// </summary>
    string TaskDir => Path.Combine(Path.GetTempPath(), "RobotStudio", "AutoSave", Conn.ControllerInfo.SystemId, "RAPID", "T_ROB1");

    /// <summary>
    /// Names are sorted so the expected arrays can list them in a fixed order; a missing folder
    /// gives an empty array, so Assert.Empty passes whether the folder is emptied or removed.
    /// </summary>
    string[] Files() => Directory.Exists(TaskDir) ? Directory.GetFiles(TaskDir).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];

    [Fact]
    public void KeepsTheControllerAndEditorCopiesUntilABackupIsRestored()
    {
        int moduleCC = Task.FindModule("MainModule").ChangeCount;
        RapidAutoSaveManager.SaveRapidFile(Conn, "T_ROB1", "MainModule", moduleCC, "controller text");
        RapidAutoSaveManager.SaveEditorFile(Conn, "T_ROB1", "MainModule", "edited text");

        // Both module files carry the module's change count, and the task file carries the
        // structural change count; with counts 7 and 2 the expected names are MainModule.7.editor,
        // MainModule.7.rapid and T_ROB1.2.
        Assert.Equal(new[] { $"MainModule.{moduleCC}.editor", $"MainModule.{moduleCC}.rapid", $"T_ROB1.{Task.StructuralChangeCount}" }, Files());
        Assert.Equal("edited text", File.ReadAllText(Path.Combine(TaskDir, $"MainModule.{moduleCC}.editor")));

        // Deleting the editor copy leaves the controller copy and the task file in place.
        RapidAutoSaveManager.DeleteEditorFile(Conn, "T_ROB1", "MainModule");
        Assert.Equal(new[] { $"MainModule.{moduleCC}.rapid", $"T_ROB1.{Task.StructuralChangeCount}" }, Files());

        Restore.RaiseBackupRestored(Conn);
        Assert.Empty(Files());
    }

    [Fact]
    public void ChangeCountsAreReadFromWellFormedFileNamesOnly()
    {
        var autoSave = new RapidAutoSaveManager.RapidAutoSave();
        Func<string, object[], object> call = (name, args) => typeof(RapidAutoSaveManager.RapidAutoSave)
            .GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(autoSave, args);

        // The extension is not checked: a number between the dots gives its value, and anything
        // else between them gives -1.
        Assert.Equal(12, call("GetChangeCountFromModuleFile", new object[] { "M.12.rapid" }));
        Assert.Equal(-1, call("GetChangeCountFromModuleFile", new object[] { "M.x.rapid" }));
        Assert.Equal(12, call("GetChangeCountFromModuleFile", new object[] { "M.12.txt" }));
        Assert.Equal(-1, call("GetChangeCountFromModuleFile", new object[] { "M.x.txt" }));

        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "T_ROB1");
        Directory.CreateDirectory(dir);
        // The task file is the task name, a dot and a number; a non-number, or an extra dot as in
        // T_ROB1.x.y, gives -1.
        File.WriteAllText(Path.Combine(dir, "T_ROB1.5"), "");
        Assert.Equal(5, call("GetFSTaskChangeCount", new object[] { dir }));
        File.Delete(Path.Combine(dir, "T_ROB1.5"));
        File.WriteAllText(Path.Combine(dir, "T_ROB1.x"), "");
        Assert.Equal(-1, call("GetFSTaskChangeCount", new object[] { dir }));
        File.Delete(Path.Combine(dir, "T_ROB1.x"));
        File.WriteAllText(Path.Combine(dir, "T_ROB1.x.y"), "");
        Assert.Equal(-1, call("GetFSTaskChangeCount", new object[] { dir }));
        // Removes the random parent folder, not just the task folder.
        Directory.Delete(Path.GetDirectoryName(dir), true);
    }
}
