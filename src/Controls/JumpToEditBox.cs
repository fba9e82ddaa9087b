using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
    /// <summary> Drop-down box listing the data and routines of the active RAPID module, for jumping to one </summary>
    class JumpToEditBox : ComboBox
    {
        /// <summary> Constructor </summary>
        public JumpToEditBox()
        {
            this.Width = RobotStudio.API.Internal.DpiSupport.Adjust(150, 0f);
            DropDownStyle = ComboBoxStyle.DropDownList;

            // CB_SETCUEBANNER
            Win32.SendMessage(Handle, 0x1703, IntPtr.Zero, Resource.CueBannerJumpTo);

            // The box is enabled only while the active document is a text editor.
            DocumentWindow.ActiveDocumentWindowChanged += DocumentWindow_ActiveDocumentWindowChanged;
            Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
        }

        private void DocumentWindow_ActiveDocumentWindowChanged(object sender, EventArgs e)
        {
            Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
        }

        protected override void Dispose(bool disposing)
        {
            // The static event would otherwise keep a disposed box alive and call it.
            if (disposing)
                DocumentWindow.ActiveDocumentWindowChanged -= DocumentWindow_ActiveDocumentWindowChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list is read from the module's last parse each time it drops down. A document that
        /// is not a parsed RAPID module gives an empty list.
        /// </summary>
        protected override void OnDropDown(EventArgs e)
        {
            Items.Clear();
            var tedw = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            var pd = tedw?.SyntaxEditor.Document.ParseData as RapidParseData;
            if (pd != null && pd.DomDocument != null)
            {
                foreach (var data in pd.DomDocument.Module.DataDeclarations)
                {
                    AddItem(data.Name, pd.Snapshot, data.AstNode);
                }
                foreach (var routine in pd.DomDocument.Module.Routines)
                {
                    // As in the outline's collapsed text, a function's first child is its type.
                    var node = routine.AstNode;
                    AddItem(node.Children[node.Value == "FunctionDeclaration" ? 1 : 0].Value, pd.Snapshot, node);
                }
            }
            base.OnDropDown(e);
        }

        private void AddItem(string name, ITextSnapshot snapshot, IAstNode node)
        {
            if (node != null && node.StartOffset.HasValue)
            {
                Items.Add(new Declaration { Name = name, Offset = new TextSnapshotOffset(snapshot, node.StartOffset.Value) });
            }
        }

        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            base.OnSelectionChangeCommitted(e);

            var decl = SelectedItem as Declaration;
            if (decl != null && DocumentWindow.ActiveDocumentWindow is TextEditorWindow tedw)
            {
                // The offset is from the parsed snapshot; the text may have changed since.
                var offset = decl.Offset.TranslateTo(tedw.SyntaxEditor.Document.CurrentSnapshot, TextOffsetTrackingMode.Negative);
                RapidEditorPresenter.SetCaretPosition(tedw.SyntaxEditor, offset.Position);
            }
        }

        /// <summary> One entry of the list: the declared name and where its declaration starts </summary>
        private class Declaration
        {
            public string Name;
            public TextSnapshotOffset Offset;

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
