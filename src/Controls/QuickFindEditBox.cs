/*
 * A combo box that searches the active text editor: typing previews matches as highlights, and
 * Return or F3 runs a find and records the text in a most-recent-first list of at most ten
 * entries. It is enabled only while the active document window is a text editor, and it clears
 * preview highlights from the previous editor whenever the active window changes. The recent list
 * is loaded from options when the box is built and saved back when the UI environment exits.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text.Searching;

namespace RobotStudio.UI.Rapid.Controls
{
  internal class QuickFindEditBox : ComboBox
  {
    private const int MaxNumRecentItems = 10;
    /// <summary>
    /// Editor that is currently showing preview highlights, kept so those highlights can be removed
    /// once another window becomes active.
    /// </summary>
    private ActiproSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor _curPreviewEditor;

    public QuickFindEditBox()
    {
      this.Width = RobotStudio.API.Internal.DpiSupport.Adjust(100, 0f);
      Win32.COMBOBOXINFO comboboxInfo = new Win32.COMBOBOXINFO();
      comboboxInfo.cbSize = Marshal.SizeOf<Win32.COMBOBOXINFO>(comboboxInfo);
      // Reading Handle creates the native combo box, so its edit child can be found and given the
      // cue banner text.
      Win32.GetComboBoxInfo(this.Handle, ref comboboxInfo);
      Win32.SendMessage(comboboxInfo.hwndItem, Win32.EM_SETCUEBANNER, IntPtr.Zero, Resource.CueBannerQuickFind);
      DocumentWindow.ActiveDocumentWindowChanged += new EventHandler(this.DocumentWindow_ActiveDocumentWindowChanged);
      this.Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
      // A missing stored value, or one that is not a string array, yields null and leaves the list
      // empty.
      string[] collection = Options.GetValue("RobotStudio", "RapidEditor.RecentQuickFind") as string[];
      if (collection != null)
        this.Items.AddRange(collection.ToArray());
      UIEnvironment.Exited += new EventHandler(this.UIEnvironment_Exited);
    }

    private void UIEnvironment_Exited(object sender, EventArgs e) => Options.SetValue("RobotStudio", "RapidEditor.RecentQuickFind", this.Items.OfType<string>().ToArray());

    private void DocumentWindow_ActiveDocumentWindowChanged(object sender, EventArgs e)
    {
      if (this._curPreviewEditor != null)
      {
        this._curPreviewEditor.ActiveView.HighlightedResultSearchOptions = null;
        this._curPreviewEditor = null;
      }
      this.Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
    }

    protected override void Dispose(bool disposing)
    {
      // The static event would otherwise keep a disposed box alive and call it.
      if (disposing)
        DocumentWindow.ActiveDocumentWindowChanged -= new EventHandler(this.DocumentWindow_ActiveDocumentWindowChanged);
      base.Dispose(disposing);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
      base.OnKeyUp(e);
      TextEditorWindow activeDocumentWindow = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
      if (activeDocumentWindow == null)
        return;
      ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions editorSearchOptions = new ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions();
      editorSearchOptions.FindText = this.Text;
      editorSearchOptions.PatternProvider = SearchPatternProviders.Normal;
      if (e.KeyCode == Keys.Return || e.KeyCode == Keys.F3)
      {
        activeDocumentWindow.FindText(editorSearchOptions);
        // Removing an existing entry first moves it to the top; with ten entries and new text, the
        // last entry is dropped, so the count stays at ten.
        int index = this.Items.IndexOf(this.Text);
        if (index >= 0)
          this.Items.RemoveAt(index);
        if (this.Items.Count >= MaxNumRecentItems)
          this.Items.RemoveAt(this.Items.Count - 1);
        this.Items.Insert(0, this.Text);
      }
      else
      {
        // The first preview keystroke captures the editor, and later keystrokes reuse it until the
        // active window changes.
        if (this._curPreviewEditor == null)
          this._curPreviewEditor = activeDocumentWindow.SyntaxEditor;
        this._curPreviewEditor.ActiveView.HighlightedResultSearchOptions = editorSearchOptions;
      }
    }
  }
}
