/*
 * Builds the snippet menu from the snippet folders, types a chosen snippet into the active text
 * editor, and saves editor text as a new snippet file. Initialize clears the popup, fills it
 * through LoadSnippetsRec and adds the save command at the end. Each snippet button's handler
 * keeps that snippet's element and passes it to InsertSnippet. SaveSnippet writes the file and
 * then calls Initialize again, so the menu lists the new file.
 */
using System;
using System.Xml.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Text;
using System.Linq;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Windows.Controls.SyntaxEditor.EditActions;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System.IO;

namespace RobotStudio.UI.Rapid
{
	internal static class CodeSnippetManager
	{
		public static void Initialize()
		{
			CommandBarPopup cbp = CommandBarPopup.FromID("CodeSnippetMenu");
			cbp.Enabled = CommandBarPopupEnableMode.FallbackHandler;
			cbp.Controls.Clear();

			// Every returned folder adds its subfolders and snippets to the same top-level popup,
			// in the order the folders are returned.
			foreach (string dir in AppConfiguration.GetDocumentFolders(DRAVEVIOInternal.GUISupport.FolderType.Snippets, true))
				LoadSnippetsRec(cbp, dir);

			cbp.Controls.Add(new CommandBarSeparator());
			cbp.Controls.Add("TextEditorSaveSnippet");
		}

		/// <summary>
		/// Recurses so that each subfolder becomes a sub-popup named after the folder. Each
		/// folder's sub-popups come first, then a separator, then one button per snippet.
		/// </summary>
		private static void LoadSnippetsRec(CommandBarPopup popup, string dir)
		{
			try
			{
				if (!Directory.Exists(dir))
					return;

				// subfolders
				foreach (string subdir in Directory.GetDirectories(dir))
				{
					CommandBarPopup subpopup = new CommandBarPopup(null, Path.GetFileName(subdir));
					LoadSnippetsRec(subpopup, subdir);
					popup.Controls.Add(subpopup);
				}
			}
			catch { }

			popup.Controls.Add(new CommandBarSeparator());

			try
			{
				// snippet files
				foreach (string path in Directory.GetFiles(dir, "*.snippet"))
				{
					try
					{
						// An IOException while reading a file is dropped without logging. Other
						// failures, such as malformed XML or a missing Title, are logged, and the
						// loop moves on to the next file.
						XDocument document = XDocument.Load(path);

						// A file may hold several CodeSnippet elements, and each one becomes its
						// own button.
						foreach (XElement root in document.Root.Elements(_ns + "CodeSnippet"))
						{
							XElement header = root.Element(_ns + "Header");
							XElement snipElem = root.Element(_ns + "Snippet");

							CommandBarButton cmd = new CommandBarButton(null, header.Element(_ns + "Title").Value);
							cmd.HelpText = header.Element(_ns + "Description").Value;
							cmd.DefaultEnabled = true;
							popup.Controls.Add(cmd);

							cmd.ExecuteCommand += (s, e) => { InsertSnippet(snipElem); };
						}
					}
					catch (IOException) { }
					catch (Exception ex)
					{
						ApplicationLogger.LogException(ex);
					}
				}
			}
			catch { }
		}

		private static void InsertSnippet(XElement elem)
		{
			TextEditorWindow editor = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;

			if (editor != null)
			{
				string code = elem.Element(_ns + "Code").Value;

				// With code "MoveL $p$, v100;", an ID of p and a Default of p10, the result is
				// "MoveL p10, v100;". A Literal without a Default puts the text <ID> in place.
				// Duplicate IDs make ToDictionary throw.
				foreach (var kvp in elem.Elements(_ns + "Declarations").Elements(_ns + "Literal").ToDictionary(e => e.Element(_ns + "ID").Value, e => e.Element(_ns + "Default")))
				{
					string val = kvp.Value != null ? kvp.Value.Value : "<ID>";
					code = code.Replace("$" + kvp.Key + "$", val);
				}

				IEditorView view = editor.SyntaxEditor.ActiveView;
				IEditorDocument doc = editor.SyntaxEditor.Document;
				IIndentProvider ip = doc.Language.GetIndentProvider();

				// Each line is trimmed and typed, followed by a newline and the number of spaces
				// the indent provider gives at the new caret. The editor's indentation therefore
				// replaces the snippet's own indentation, and the last line also gets a newline.
				foreach (string line in code.Split('\n'))
				{
					view.ExecuteEditAction(new TypingAction(line.Trim()));
					view.ExecuteEditAction(new TypingAction("\n"));

					int indentLevel = ip.GetIndentAmount(new TextSnapshotOffset(doc.CurrentSnapshot, editor.SyntaxEditor.Caret.Offset), doc.TabSize);

					view.ExecuteEditAction(new TypingAction(new string(' ', indentLevel)));
				}
			}
		}

		internal static void SaveSnippet(string text, string language)
		{
			ShellSaveFileDialog dlg = new ShellSaveFileDialog();
			dlg.DefaultExt = "snippet";
			dlg.SetFilter(Resource.SnippetFilter);
			dlg.AddPlaces();
			dlg.InitialDirectory = AppConfiguration.GetDocumentFolder(DRAVEVIOInternal.GUISupport.FolderType.Snippets, true);

			DialogLabel lbl = new DialogLabel(Resource.DescriptionLabel);
			DialogTextBox txt = new DialogTextBox("");
			dlg.AddControls(new DialogControl[] { lbl, txt });

			if (dlg.ShowDialog() == DialogResult.OK)
			{
				// The Title comes from the chosen file name, and the text is stored as CDATA in
				// the namespace LoadSnippetsRec reads back.
				XDocument document =
					new XDocument(
						new XElement(_ns + "CodeSnippets",
							new XElement(_ns + "CodeSnippet",
								new XAttribute("Format", "1.0.0"),
								new XElement(_ns + "Header",
									new XElement(_ns + "Title", Path.GetFileNameWithoutExtension(dlg.FileName)),
									new XElement(_ns + "Description", txt.Text),
									new XElement(_ns + "Author", Environment.UserName),
									new XElement(_ns + "SnippetTypes",
										new XElement(_ns + "SnippetType", "Expansion")
									)
								),
								new XElement(_ns + "Snippet",
									new XElement(_ns + "Code",
										new XAttribute("Language", language),
										new XCData(text)
									)
								)
							)
						)
					);

				document.Save(dlg.FileName);
				Initialize();
			}
		}

		static XNamespace _ns = "http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet";
	}
}
