using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using RobotStudio.API.Internal;
using System;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.Rapid.Language;
using System.Collections.Generic;
using System.Reflection;

namespace RobotStudio.UI.Rapid
{
    static class GenericTextEditorPresenter
    {

        /// <summary>
        /// Gets the syntax language matching the passed in GenericTextEditorLanguages value.
        /// </summary>
        /// <param name="genLang">The Generic Text language to match.</param>
        /// <returns>The language object.</returns>
        /// <exception cref="System.ArgumentException">
        /// The language is not supported.
        /// </exception>
        public static ActiproSoftware.Text.Implementation.SyntaxLanguage GetSyntaxLanguageFromTextType(GenericTextEditorLanguages genLang)
        {
            // Plain text uses the built-in language and needs no embedded definition.
            if (genLang == GenericTextEditorLanguages.PlainText)
                return ActiproSoftware.Text.Implementation.SyntaxLanguage.PlainText;

            string langFile;
            switch (genLang)
            {
                case GenericTextEditorLanguages.Xml:
                    langFile = "Xml.langdef";
                    break;
                case GenericTextEditorLanguages.Python:
                    langFile = "Python.langdef";
                    break;
                default:
                    // Any enum value without a case here, including newly added ones, throws.
                    throw new ArgumentException();
            }
            var languageDefinitionSerializer = new SyntaxLanguageDefinitionSerializer();
            // The definition is loaded from an embedded resource named
            // "RobotStudio.UI.Rapid.SyntaxLanguages." plus the file name. Renaming or moving a
            // .langdef file breaks this lookup.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RobotStudio.UI.Rapid.SyntaxLanguages." + langFile))
            {
                return (SyntaxLanguage)languageDefinitionSerializer.LoadFromStream(stream);
            }
        }

        /// <summary>
        /// Opens the specified file in a text editor, or activates the editor if the file is already open.
        /// </summary>
        /// <param name="fileName">The file path.</param>
        /// <param name="genLang">The language used for syntax highlighting.</param>
        /// <returns>Returns an already open file window or the TextEditorWindow needed for the selected file</returns>
        public static TextEditorWindow Open(string fileName, GenericTextEditorLanguages genLang)
        {
            // Rooted paths are matched by their upper-cased full path; relative names are matched
            // as given. The search below ignores case either way.
            string tag = Path.GetFullPath(fileName).ToUpperInvariant();

            if (!Path.IsPathRooted(fileName))
                tag = fileName;

            // Is the file already open?
            TextEditorWindow editor = UIEnvironment.Windows.OfType<TextEditorWindow>().FirstOrDefault(
                w => String.Equals((String)w.Tag, tag, StringComparison.InvariantCultureIgnoreCase));

            if (editor != null)
            {
                Window.ActiveWindow = editor; // Give focus to the text editor
                editor.SyntaxEditor.Focus();
                return editor;
            }

            // If the file wasn't open: Create a text editor for the file
            editor = new FileTextEditorWindow(new GenericTextEditorLanguage());
            // The window is bound to its own document before language and text are set on that
            // document.
            editor.SetDocument(editor.SyntaxEditor.Document);
            editor.SyntaxEditor.Document.Language = GetSyntaxLanguageFromTextType(genLang);
            // The tag is set to the raw file name, not the normalized form computed above. A
            // rooted path opened a second time may therefore not find this window unless the same
            // spelling was used.
            editor.Tag = fileName;

            // The file is read before the window is added, so an I/O exception leaves no half-open
            // editor behind.
            string text = File.ReadAllText(fileName);
            editor.SyntaxEditor.Text = text;

            editor.SyntaxEditor.Document.FileName = fileName;
            editor.Caption = Path.GetFileName(fileName);
            editor.ToolTip = fileName;

            // Workaround for initial editor focus issue: Make the editor be regsitered as the active window after we add it
            Window.ActiveWindow = UIEnvironment.Windows["FileBrowser"];

            // This id is what UniqueTitleFromTemplate compares titles against.
            editor.SyntaxEditor.Document.Properties["DocumentId"] = fileName;

            UIEnvironment.Windows.Add(editor);
            // The Controller tab is left in place if it is active; any other tab switches to
            // RAPID.
            if (UIEnvironment.ActiveRibbonTab != UIEnvironment.RibbonTabs["Controller"])
                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];

            UIEnvironment.BackstageVisible = false;
            Window.ActiveWindow = editor;
            editor.SyntaxEditor.Focus();

            return editor;
        }
        /// <summary>
        /// The first candidate has no suffix, then " (1)", " (2)" and so on. For example, with the
        /// bare title and " (1)" both taken, the result is the " (2)" form.
        /// </summary>
        public static string UniqueTitleFromTemplate(FileTemplate template)
        {
            string title;

            IEnumerable<TextEditorWindow> windows = GetTextEditorWindows();

            // Loop until we find a title that isn't in use. Since this method won't be
            // called very often there is no need for fancy logic here.

            int suffix = 0;

            do
            {
                title =
                    String.Format(Services.Rapid.Language.Resources.Resource.NEW_TITLE, template.Tag) +
                    (suffix > 0 ? String.Format(" ({0})", suffix) : "");

                suffix++;

            } while (windows.Any(w => w.SyntaxEditor.Document.Properties.TryGetValue("DocumentId", out string winTitle) && winTitle == title));

            return title;
        }

        private static IEnumerable<TextEditorWindow> GetTextEditorWindows()
        {
            return DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows.OfType<TextEditorWindow>();
        }

    }
}
