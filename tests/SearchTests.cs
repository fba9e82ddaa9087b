/*
 * Tests RapidSearchManager's file enumeration over a temporary folder tree, and its non-public
 * FindTextInternal and ReplaceTextInternal, which are invoked through Call. Matches land in the
 * shared VmSearchResultSet.Instance, which is cleared before each search so that the assertions
 * see only that search's items.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using RobotStudio.UI.Rapid;
using Xunit;

/// <summary>
/// The search manager's file enumeration and text search. FindOrReplaceText opens editor windows
/// for a replace, whose types need WPF, so the search and replace steps it runs for each
/// document are run directly.
/// </summary>
public class SearchTests
{
    /// <summary>
    /// Looks up a static non-public method by name. A missing name makes GetMethod return null and
    /// Invoke throw.
    /// </summary>
    static object Call(string method, params object[] args)
    {
        return typeof(RapidSearchManager).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    /// <summary>
    /// Returns a plain document with no language registered.
    /// </summary>
    static CodeDocument Document(string text)
    {
        var document = new CodeDocument();
        document.SetText(text);
        return document;
    }

    [Fact]
    public void EnumeratesTheMatchingFilesOfEveryFolderBelow()
    {
        // A GUID name keeps the tree apart from other runs.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.mod"), "");
        File.WriteAllText(Path.Combine(folder, "sub", "b.mod"), "");
        File.WriteAllText(Path.Combine(folder, "c.sys"), "");

        // AllDirectories adds sub/b.mod, and the pattern leaves out c.sys. The names are sorted
        // because the enumeration order is not fixed.
        Assert.Equal(new[] { "a.mod", "b.mod" }, RapidSearchManager.EnumerateFiles(folder, "*.mod", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal(new[] { "a.mod" }, RapidSearchManager.EnumerateFiles(folder, "*.mod", SearchOption.TopDirectoryOnly).Select(Path.GetFileName));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FindsAndReplacesWholeWordsWithMatchingCase()
    {
        var spec = new RapidSearchSpec { Text = "MoveL", MatchCase = true, WholeWord = true, ReplaceWith = "MoveJ" };
        var document = Document("MoveL p10;\n  movel p20;\n  MoveLDO p30;\n  MoveL p40;\n");
        VmSearchResultSet.Instance.Items.Clear();

        Assert.True((bool)Call("FindTextInternal", spec, VmSearchResultItem.SourceType.LocalFile, "a.mod", document.CurrentSnapshot));
        Assert.Equal(new[] { "a.mod:1:MoveL p10;", "a.mod:4:MoveL p40;" }, VmSearchResultSet.Instance.Items.Select(i => $"{i.Location}:{i.Line}:{i.Text}"));

        // Only the two matched words are rewritten.
        Call("ReplaceTextInternal", spec, document);
        Assert.Equal("MoveJ p10;\n  movel p20;\n  MoveLDO p30;\n  MoveJ p40;\n", document.CurrentSnapshot.Text);

        // Without whole words and case, every spelling matches; a range limits the search.
        spec = new RapidSearchSpec { Text = "movel", SearchRanges = new[] { new TextRange(0, 25) } };
        VmSearchResultSet.Instance.Items.Clear();
        Assert.True((bool)Call("FindTextInternal", spec, VmSearchResultItem.SourceType.LocalFile, "a.mod", Document("MoveL p10;\n  movel p20;\n  MoveLDO p30;\n").CurrentSnapshot));
        Assert.Equal(new[] { 1, 2 }, VmSearchResultSet.Instance.Items.Select(i => i.Line));
    }
}
