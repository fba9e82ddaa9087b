using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.UI.Rapid.DiffViewModels.DiffFileViewModels;
using RobotStudio.UI.Rapid.WpfControls.DiffViews;
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RobotStudio.UI.Rapid.DiffDocumentWindows
{
    /// <summary>
    /// A document window that hosts the compare control.
    /// </summary>
    public class DiffWindowBase : DocumentWindow
    {
        private ElementHost _elemHost;
        private DiffMainControl _control;

        /// <summary>
        /// Puts the control into the window. For a file comparison the text type gives the
        /// language of the texts that come without a file; a file that is read later gets the
        /// language of its file type.
        /// </summary>
        protected void SetControlToHost(DiffMainControl control, DiffTextType textType)
        {
            _control = control;
            if (control.GetCurrentDiffViewModelBase() is DiffFileViewModel fileViewModel)
            {
                fileViewModel.LangLeftProp = SyntaxLanguageFileTypeHelper.GetSyntaxLanguageFromTextType(textType);
                fileViewModel.LangRightProp = SyntaxLanguageFileTypeHelper.GetSyntaxLanguageFromTextType(textType);
                fileViewModel.EnableRapidSpecifics = fileViewModel.LangLeftProp?.Key == "RAPID";
            }
            _elemHost = new ElementHost();
            _elemHost.Dock = DockStyle.Fill;
            _elemHost.Child = control;
            Control = _elemHost;
            Closed += DiffWindowBase_Closed;
        }

        private void DiffWindowBase_Closed(object sender, EventArgs e)
        {
            Closed -= DiffWindowBase_Closed;
            _control.Dispose();
            _elemHost.Dispose();
        }
    }
}
