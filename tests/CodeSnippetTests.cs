/*
 * Checks the code-snippet menu. Snippet files in the user's snippet folder fill the menu: a
 * subfolder becomes a popup, and each file becomes a button captioned with its snippet title.
 * Saving a snippet through a preset file-dialog answer writes the file and adds a button for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.UI.Rapid;
using Xunit;

public class CodeSnippetTests
{
    [Fact]
    public void SnippetFilesFillTheMenuAndASavedSnippetJoinsIt()
    {
        // A new random project directory gives an empty snippet folder, so the menu holds only
        // what this test writes.
        AppConfiguration.UserProjectDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string folder = AppConfiguration.GetDocumentFolder(FolderType.Snippets, true);
        Directory.CreateDirectory(Path.Combine(folder, "Moves"));
        File.WriteAllText(Path.Combine(folder, "Moves", "Line.snippet"),
            "<CodeSnippets xmlns=\"http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet\"><CodeSnippet Format=\"1.0.0\">"
            + "<Header><Title>Linear move</Title><Description>MoveL to a target</Description></Header>"
            + "<Snippet><Code Language=\"RAPID\"><![CDATA[MoveL $p$,v100,fine,tool0;]]></Code></Snippet></CodeSnippet></CodeSnippets>");

        CodeSnippetManager.Initialize();
        var menu = CommandBarPopup.FromID("CodeSnippetMenu");
        // The Moves subfolder becomes a popup, and the snippet's Title and Description become the
        // button's caption and help text.
        var moves = menu.Controls.OfType<CommandBarPopup>().Single(p => p.Caption == "Moves");
        var line = moves.Controls.OfType<CommandBarButton>().Single();
        Assert.Equal("Linear move", line.Caption);
        Assert.Equal("MoveL to a target", line.HelpText);
        // The save-snippet command is expected to be the menu's last control.
        Assert.Equal("TextEditorSaveSnippet", menu.Controls.Last().Id);

        // The dialog answer is preset, so SaveSnippet writes to Home.snippet without showing
        // anything.
        ShellFileDialog.Answer = DialogResult.OK;
        ShellFileDialog.AnswerFileNames = new[] { Path.Combine(folder, "Home.snippet") };
        CodeSnippetManager.SaveSnippet("MoveJ home,v1000,z50,tool0;", "RAPID");

        Assert.Contains("MoveJ home", File.ReadAllText(Path.Combine(folder, "Home.snippet")));
        // The new button takes its caption from the file name without the extension and sits at
        // the top level, and the Moves popup stays the only popup.
        Assert.Single(menu.Controls.OfType<CommandBarButton>(), b => b.Caption == "Home");
        Assert.Single(menu.Controls.OfType<CommandBarPopup>());
    }
}
