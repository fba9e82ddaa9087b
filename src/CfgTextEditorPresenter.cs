/*
 * Opens CFG files in text editor windows, either from disk or from a file template. Open first
 * looks for a window whose Tag equals the file's key, ignoring case, and reuses it. Otherwise it
 * builds a FileTextEditorWindow with the CFG language, loads the text, groups it under a matching
 * backup folder and registers the window. Unless hidden, it then brings the window to the front on
 * a RAPID or Controller tab. Both paths call SetDocument only after the language and text are set.
 */
using System;
using System.Linq;
using System.IO;
using RobotStudio.Services.Rapid;
using RobotStudio.API.Internal;
using RobotStudio.UI.Controller;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid
{
    public static class CfgTextEditorPresenter
    {
        public static TextEditorWindow Open(string fileName, bool openHidden = false)
        {
            // Full path cannot be used as controller file path, therefore convert to upper case here
            var tag = System.IO.Path.GetFullPath(fileName).ToUpperInvariant();
            // A rooted name is expanded and upper-cased, e.g. "c:\bk\sys.cfg" becomes
            // "C:\BK\SYS.CFG", while a relative name such as "sys.cfg" is kept as given.
            if (!System.IO.Path.IsPathRooted(fileName))
            {
                tag = fileName;
            }

            var window =
                (from w in DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows.OfType<TextEditorWindow>()
                 where string.Equals((string)w.Tag, tag, StringComparison.InvariantCultureIgnoreCase)
                 select w).FirstOrDefault();

            // An already open window is returned as it is when hidden opening is asked for;
            // otherwise it is shown, activated and focused first.
            if (window != null)
            {
                if (!openHidden)
                {
                    window.Visible = true;
                    DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = window;
                    window.SyntaxEditor.Focus();
                    return window;
                }
                return window;
            }

            // create language
            var lang = new CfgTextEditorLanguage();

            window = new FileTextEditorWindow(lang);
            // The tag stores the name in the form that the lookup above matches against later
            // opens.
            window.Tag = tag;
            window.SyntaxEditor.Document.Language = new CfgSyntaxLanguage();
            // Text is read with the language's ISO Latin-1 encoding.
            window.SyntaxEditor.Text = File.ReadAllText(fileName, lang.GetEncoding());
            window.SyntaxEditor.Document.FileName = fileName;
            window.Caption = Path.GetFileName(fileName);
            window.ToolTip = fileName;

            if (openHidden)
            {
                window.Visible = false;
            }

            // A file inside a backup folder is grouped under that folder's name; the first backup
            // whose folder holds the file wins.
            var backup = FileManager.Backups.FirstOrDefault(p => fileName.StartsWith(p.FolderPath + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase));
            // The separator appended before the prefix test keeps a folder "B" from claiming files
            // in a sibling folder "B2"; the category is the folder's last path segment.
            if (backup != null)
            {
                window.Category = Path.GetFileName(backup.FolderPath);
            }

            if (!openHidden)
            {
                // The file browser is made active before the window is added; the new window
                // itself is activated later, after the ribbon tab is set.
                DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows["FileBrowser"];
            }

            // DocumentId holds the file name as passed in, not the upper-cased Tag.
            window.SyntaxEditor.Document.Properties["DocumentId"] = fileName;

            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows.Add(window);

            if (!openHidden)
            {
                // Both tabs include WORK group
                if (DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.ActiveRibbonTab
                    != DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.RibbonTabs["Controller"])
                {
                    // The Controller tab is left as it is; any other tab is replaced by RAPID.
                    DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.ActiveRibbonTab =
                        DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.RibbonTabs["RAPID"];
                }
                DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.BackstageVisible = false;
                DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = window;
                window.SyntaxEditor.Focus();
            }

            window.SetDocument(window.SyntaxEditor.Document);

            return window;
        }

        public static TextEditorWindow OpenFromTemplate(FileTemplate template)
        {
            // The template is instantiated under a unique title, which also serves as caption,
            // tooltip and DocumentId, as there is no file name.
            var title = GenericTextEditorPresenter.UniqueTitleFromTemplate(template);
            string content = template.InstantiateToText(title);

            var window = new FileTextEditorWindow(new CfgTextEditorLanguage());
            window.SyntaxEditor.Document.Language = new CfgSyntaxLanguage();
            window.SyntaxEditor.Text = content;
            window.Caption = title;
            window.ToolTip = title;
            window.SyntaxEditor.Document.Properties["DocumentId"] = title;

            window.SetDocument(window.SyntaxEditor.Document);
            // Set after SetDocument so the new, unsaved document starts out as modified.
            window.CodeDocument.IsModified = true;

            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows.Add(window);

            // Unlike Open, this always switches to the RAPID tab.
            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.ActiveRibbonTab =
                            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.RibbonTabs["RAPID"];

            DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.BackstageVisible = false;
            DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = window;
            window.SyntaxEditor.Focus();

            return window;
        }
    }
}
