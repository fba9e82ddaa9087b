/*
 * Base window for editing a text file that lives on a robot controller. It keeps the connection it
 * was opened with and turns the editor read-only while it is the active document and the
 * controller is disconnected. It closes itself when that controller is removed. Changes reach the
 * controller through ApplyChanges, started by the Apply command or on closing, and the FileSave
 * command is disabled. The Idle and ControllerRemoved handlers subscribed in the constructor are
 * removed in Closed.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid
{
    public abstract class ControllerFileItemTextEditorWindow : TextEditorWindow
    {
        internal RobControllerConnection Connection { get; private set; }
        private bool _initialized;

        public ControllerFileItemTextEditorWindow(RobControllerConnection conn, ITextEditorLanguage lang) : base(lang)
        {
            Connection = conn;
            // IRC5 controllers get the alternate tab colour.
            if (Connection.ControllerInfo.Type == RobCtrlType.IRC5)
                AlternateTabColor = true;
            UIEnvironment.Idle += UIEnvironment_Idle;
            ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;
        }

        /// <summary>
        /// Virtual so a derived window can do its own loading; the base version only sets the flag
        /// and completes at once.
        /// </summary>
        internal virtual System.Threading.Tasks.Task Initialize(string docId)
        {
            _initialized = true;
            return System.Threading.Tasks.Task.FromResult(0);
        }

        /// <summary>
        /// Uploads each editor's text to its controller after asking the user. It returns Ignore
        /// when there is nothing to do, including any editor without a connection or with a
        /// read-only document. Otherwise it returns the prompt's Yes, No or Cancel, or Cancel when
        /// any upload failed. With askUser false the answer is taken as Yes, and msgBoxBtnCancel
        /// adds a Cancel button.
        /// </summary>
        internal static async System.Threading.Tasks.Task<DialogResult> ApplyChanges(IEnumerable<ControllerFileItemTextEditorWindow> editors, bool msgBoxBtnCancel, bool askUser = true)
        {
            if (editors == null || editors.Count() == 0)
                return DialogResult.Ignore;
            if (editors.Any(w => w.Connection == null || w.SyntaxEditor.IsDocumentReadOnly))
                return DialogResult.Ignore;

            // When the backstage or another ribbon tab is showing, the RAPID tab and the first
            // editor are brought forward so that editor is on screen when the question is asked.
            if (UIEnvironment.BackstageVisible ||
                !(UIEnvironment.ActiveRibbonTab.Id == "RAPID" || UIEnvironment.ActiveRibbonTab.Id == "Controller"))
            {
                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
                DocumentWindow.ActiveDocumentWindow = editors.First();
                UIEnvironment.BackstageVisible = false;
            }

            DialogResult res = DialogResult.Yes;
            if (askUser)
                res = msgBoxBtnCancel ?
                      Messages.MessageBoxQuestionYesNoCancel(Resource.AskApplyChanges) :
                      ShellTaskDialog.ShowQuestionYesNo(Resource.AskApplyChanges);
            if (res == DialogResult.Yes)
            {
                foreach (var wnd in editors)
                {
                    try
                    {
                        var doc = wnd.SyntaxEditor.Document;
                        var txt = doc.CurrentSnapshot.Text;
                        var id = doc.GetDocumentId();
                        // Sends the current text to the controller, then marks this text as
                        // matching the controller's copy. A failure is logged and the next editor
                        // is still tried; Cancel is returned, so a closing window keeps its edits.
                        await wnd.Connection.FileTransfer.PutText(id, txt);
                        doc.SetText(txt);
                        doc.SetControllerSnapshotToCurrent();
                    }
                    catch (Exception exc)
                    {
                        ApplicationLogger.LogException(exc);
                        res = DialogResult.Cancel;
                    }
                }
            }

            return res;
        }

        internal void OnUpdateCommandUI(UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case "RapidModuleApply":
                    // Apply is enabled only for a modified document on a live connection.
                    e.Enabled = SyntaxEditor.Document.IsModified && Connection.IsConnected;
                    break;
            }
        }

        internal void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            try
            {
                switch (e.Id)
                {
                    case "RapidModuleApply":
                        // The upload task is handed to the command as its completion task instead
                        // of being awaited here, and the question has no Cancel button.
                        e.CompletionTask = ApplyChanges(new[] { this }, false);
                        break;
                }
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogException(exc);
            }
        }

        protected override async void TextEditorWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Closing goes ahead unless a branch below sets Cancel; an unmodified document
                // closes without a question.
                e.Cancel = false;
                if (!SyntaxEditor.Document.IsModified)
                    return;
                if (Connection.IsConnected)
                {
                    // Waited for here, as the RAPID editor does, so that a Cancel from a failed
                    // upload reaches the close before it goes ahead.
                    var res = ApplyChanges(new[] { this }, true).PumpingResult();
                    e.Cancel = (res == DialogResult.Cancel);
                }
                else
                {
                    var res = ShellTaskDialog.ShowMessage(Resource.AskSaveToFile, MessageBoxButtons.YesNoCancel, MessageBoxIcon.None);
                    // Cancel keeps the window open. It is set before the await on Save, so the
                    // close decision is already made when this async handler yields.
                    e.Cancel = (res == DialogResult.Cancel);
                    if (res == DialogResult.Yes)
                        await Save();
                }
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogException(exc);
            }
        }

        protected override void TextEditorWindow_Closed(object sender, EventArgs e)
        {
            // The events subscribed in the constructor are removed, so a closed window is no
            // longer called by them.
            base.TextEditorWindow_Closed(sender, e);
            ControllerManager.ControllerRemoved -= ControllerManager_ControllerRemoved;
            UIEnvironment.Idle -= UIEnvironment_Idle;
        }

        protected override void TextEditorWindow_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            base.TextEditorWindow_UpdateCommandUI(sender, e);
            switch (e.Id)
            {
                case "FileSave":
                    // Saving to a file is disabled here; edits go back to the controller through
                    // Apply.
                    e.Enabled = false;
                    break;
            }
        }

        private void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
        {
            // Only the removal of this window's own controller closes it.
            RobControllerConnection conn = e.Controller.RobControllerConnection;
            if (Connection == conn)
            {
                this.Close();
            }
        }

        private void UIEnvironment_Idle(object sender, EventArgs e)
        {
            // Only the active document window is updated, so a background editor keeps its
            // read-only state until it becomes active.
            if (this == DocumentWindow.ActiveDocumentWindow)
                SyntaxEditor.Document.IsReadOnly = !Connection.IsConnected;
        }
    }
}
