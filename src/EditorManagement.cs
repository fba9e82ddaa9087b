/*
 * Wires the "RapidApplyAll" command so every modified controller editor is applied in one action.
 * Initialize hooks the button's execute and update events. The update handler enables the button
 * only while GetControllerModifiedEditors finds something. Execution hands the async
 * ApplyAllEditors task to the command as its completion task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid
{
    static class EditorManagement
    {
        #region Initialize
        public static void Initialize()
        {
            var btn = CommandBarButton.FromID("RapidApplyAll");
            btn.ExecuteCommand += ApplyAll_ExecuteCommand;
            btn.UpdateCommandUI += ApplyAll_UpdateCommandUI;
        }

        private static void ApplyAll_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            e.CompletionTask = ApplyAllEditors();
        }

        private static void ApplyAll_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            if (e.Id == "RapidApplyAll")
            {
                // Count() re-runs the window scan on every UI update.
                e.Enabled = GetControllerModifiedEditors(null).Count() > 0;
            }
        }
        #endregion

        /// <summary>
        /// Collects dirty RAPID editors, plus file item editors whose document is modified and
        /// whose connection is up. A null conn means any connection; otherwise only editors on that
        /// connection are kept. ToArray fixes the result, so callers enumerate one snapshot.
        /// </summary>
        public static IEnumerable<TextEditorWindow> GetControllerModifiedEditors(RobControllerConnection conn)
        {
            var rapidEditors = UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>()
                .Where(w => w.IsDirty);
            var fiEditors = UIEnvironment.Windows.OfType<ControllerFileItemTextEditorWindow>()
                .Where(w => w.SyntaxEditor.Document.IsModified && w.Connection.IsConnected);

            if (conn is null)
                return rapidEditors.OfType<TextEditorWindow>().Concat(fiEditors).ToArray();
            else
                return rapidEditors.Where(w => conn == w.Connection).OfType<TextEditorWindow>().Concat(fiEditors.Where(w => conn == w.Connection)).ToArray();
        }

        private static async Task ApplyAllEditors()
        {
            var editors = GetControllerModifiedEditors(null);

            // RAPID editors are applied first, with no Cancel button offered.
            var result = await RapidControllerTextEditorWindow.ApplyChanges(editors.OfType<RapidControllerTextEditorWindow>(), msgBoxBtnCancel: false);

            switch (result)
            {
                // No or Cancel stops here, and the file item editors are left unapplied.
                case DialogResult.No:
                case DialogResult.Cancel:
                    break;

                default:
                    // The file items get no question of their own, because the answer already
                    // given for the Rapid editors is reused.
                    await ControllerFileItemTextEditorWindow.ApplyChanges(editors.OfType<ControllerFileItemTextEditorWindow>(),
                        msgBoxBtnCancel: false,
                        askUser: false);
                    break;
            }
        }
    }
}
