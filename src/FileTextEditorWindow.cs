/*
 * Edits one text file in a document window. After a document is attached, its file name sets the
 * caption, tooltip and upper-cased Tag, and Save As is enabled. Closing a modified document asks
 * whether to save, discard or cancel. Discarding reloads the file from disk and marks the document
 * unmodified. Saving goes through the inherited Save, and failures are logged.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Utility;
using RobotStudio.UI.Controller;
using System;
using System.ComponentModel;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System.Runtime.CompilerServices;
using DRAVEVIOInternal.GUISupport;

namespace RobotStudio.UI.Rapid
{
	internal class FileTextEditorWindow : TextEditorWindow, ITextFileDocumentWindow
	{
		public FileTextEditorWindow(ITextEditorLanguage editorLanguage)
			: base(editorLanguage)
		{
		}

		internal override void SetDocument(IEditorDocument doc)
		{
			base.SetDocument(doc);
			// Subscribes on the document the base call just installed, so later renames keep the
			// caption in step.
			SyntaxEditor.Document.FileNameChanged += Document_FileNameChanged;
		}

		private void Document_FileNameChanged(object sender, StringPropertyChangedEventArgs e)
		{
			this.Caption = System.IO.Path.GetFileName(e.NewValue);
			this.ToolTip = e.NewValue;
			// Closing reads this upper-cased full path back as the file to check and reload.
			this.Tag = e.NewValue.ToUpperInvariant();
		}

		protected override void TextEditorWindow_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
		{
			base.TextEditorWindow_UpdateCommandUI(sender, e);
			switch (e.Id)
			{
				case "FileSaveAs":
					e.Enabled = true;
					break;
			}
		}

		protected override async void TextEditorWindow_Closing(object sender, CancelEventArgs e)
		{
			e.Cancel = false;
			try
			{
				var doc = this.SyntaxEditor.Document;
				if (doc == null || !doc.IsModified)
					return;

				UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
				UIEnvironment.BackstageVisible = false;
				DocumentWindow.ActiveDocumentWindow = this;
				string path = this.Tag as string;
				// True when there is no path yet or the file exists. For example, a Tag naming a
				// deleted file gives false, so only Yes and No are offered.
				bool haveFile = string.IsNullOrEmpty(path) || File.Exists(path);
				var result = ShellTaskDialog.ShowMessage(Resource.AskSaveToFile,
						haveFile ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.None);
				if (result == DialogResult.Cancel)
				{
					e.Cancel = true; // Cancel the dialog box and don't close window
					return;
				}
				else if (result == DialogResult.No)
				{
					// Replacing the text with the disk copy and resetting the disk snapshot drops
					// the unsaved edits.
					if (!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						string contents = File.ReadAllText(path, RapidLanguageUtils.IsoLatin1Encoding);
						this.CodeDocument.SetText(contents);
						doc.SetDiskSnapshotToCurrent();
					}
					return;
				}
				
				// save if yes
				await this.Save();
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex, false); // don't show errors to user
			}
		}

		public async void SaveFile()
		{
			try
			{
				await this.Save();
			}
			catch(System.Exception ex)
			{
				// Unlike closing, an explicit save passes true to the logger.
				ApplicationLogger.LogException(ex, true);
			}
		}

		public ICodeDocument CodeDocument
		{
			get { return this.SyntaxEditor.Document; }
		}
	}
}
