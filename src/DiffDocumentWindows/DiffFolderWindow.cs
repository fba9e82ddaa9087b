/*
 * Hosts the folder comparison control in a document window. The constructor builds the control,
 * subscribes to its view model's NewTabName event so the window caption follows the tab name, and
 * hands the control to the base window. Any exception during setup is logged, and the window keeps
 * whatever was set up before the failure.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.UI;
using System;
using Microsoft.Win32;
using RobotStudio.UI.Rapid.WpfControls.DiffViews;
using RobotStudio.UI.Rapid.DiffViewModels;

namespace RobotStudio.UI.Rapid.DiffDocumentWindows
{
    public class DiffFolderWindow : DiffWindowBase
    {
        #region Constructors
        public DiffFolderWindow()
        {
            try
            {
                InitEmptyFolderWindow();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }
        private void InitEmptyFolderWindow()
        {
            //Set the caption;
            Caption = Resource.FolderCompare;
            var ctrl = DiffMainControl.GetDiffMainControlForFolders();
            ((DiffViewModelBase)ctrl.GetCurrentDiffViewModelBase()).NewTabName += DiffViewModelBase_NewTabName;
            SetControlToHost(ctrl, DiffTextType.Folder);
        }

        private void DiffViewModelBase_NewTabName(object sender, DiffViewModelBase.NewTabNameEventArgs e)
        {
            Caption = e.TabName;
        }

        #endregion
    }
}
