/*
 * Opens an empty diff window for comparing either folders or files, chosen by the command id.
 * RunCompare sets a wait cursor while DispatchWindow posts the window's construction to the WPF
 * application dispatcher. There the window gets the compare tab category and is added to the
 * environment.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.UI.Controller;
using DataGridView = System.Windows.Forms.DataGridView;

namespace RobotStudio.UI.Rapid.Commands
{
  class RapidCompare : CommandHandlerBaseAsync
  {
    public override async Task OnExecuteAsync(string id)
    {
      switch (id)
      {
        // Any id other than these two does nothing.
        case "RapidCompareFolders":
          await RunCompare(true);
          break;
        case "RapidCompareFiles":
          await RunCompare(false);
          break;
      }
    }

    public override void OnUpdateUi(string id, UpdateCommandUIEventArgs args)
    {
      // Always enabled; neither the selection nor a controller is checked.
      args.Enabled = true;
    }

    async Task RunCompare(bool showFolders)
    {
      Cursor.Current = Cursors.WaitCursor;
      // The thread-pool work only queues the window creation, so the await ends once it is queued,
      // not once the window exists.
      await Task.Run(() =>
      {
        DispatchWindow(showFolders);
      });
      Cursor.Current = Cursors.Default;
    }

    private void DispatchWindow(bool showFolders)
    {
      // BeginInvoke returns at once; the window is built later on the dispatcher's thread.
      System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        RobotStudio.UI.Rapid.DiffDocumentWindows.DiffWindowBase diffWindow = null;
        if (showFolders)
        {
          diffWindow = new DiffDocumentWindows.DiffFolderWindow();
        }
        else
        {
          diffWindow = new DiffDocumentWindows.DiffFileWindow();
        }
        diffWindow.Category = Resource.CompareTabCategory;
        UIEnvironment.Windows.Add(diffWindow);
      }), new object[] { });
    }
  }
}
