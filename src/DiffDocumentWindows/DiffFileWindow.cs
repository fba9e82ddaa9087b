using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.UI.Rapid.DiffViewModels;
using RobotStudio.UI.Rapid.DiffViewModels.DiffFileViewModels;
using RobotStudio.UI.Rapid.WpfControls.DiffViews;
using System;

namespace RobotStudio.UI.Rapid.DiffDocumentWindows
{
    /// <summary>
    /// The window of a file comparison: empty, for the user to choose two files, or with two
    /// given texts.
    /// </summary>
    public class DiffFileWindow : DiffWindowBase
    {
        private DiffFileViewModel _viewModel;

        public DiffFileWindow()
        {
            try
            {
                Caption = Resource.CompareTabCategory;
                CreateControl(DiffTextType.File);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Compares two texts. A side with a caption shows the caption instead of a path and keeps
        /// its text; a side with an empty caption is left for the user to choose a file.
        /// </summary>
        public DiffFileWindow(string caption1, string caption2, string text1, string text2, DiffTextType textType)
        {
            try
            {
                CreateControl(textType);
                _viewModel.LeftPathIsReadOnly = !string.IsNullOrEmpty(caption1);
                _viewModel.RightPathIsReadOnly = !string.IsNullOrEmpty(caption2);
                _viewModel.LeftText = text1;
                _viewModel.RightText = text2;
                // Setting the paths raises NewTabName, which sets the caption.
                _viewModel.LeftPath = caption1;
                _viewModel.RightPath = caption2;
                _viewModel.RunDiffCommandViewModel.Execute(null);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        public void SetCategoryToCompare()
        {
            Category = Resource.CompareTabCategory;
        }

        private void CreateControl(DiffTextType textType)
        {
            var ctrl = DiffMainControl.GetDiffMainControlForFiles();
            _viewModel = (DiffFileViewModel)ctrl.GetCurrentDiffViewModelBase();
            _viewModel.NewTabName += DiffViewModelBase_NewTabName;
            SetControlToHost(ctrl, textType);
        }

        private void DiffViewModelBase_NewTabName(object sender, DiffViewModelBase.NewTabNameEventArgs e)
        {
            Caption = e.TabName;
        }
    }
}
