/*
 * Wires the RAPID editing UI into the host application. Initialize sets up the parse dispatcher
 * and the language and document factories, binds command-bar buttons to handler objects, puts
 * custom controls into toolbars, hooks controller and diff-window callbacks, and starts several
 * managers. InitializeFull, marked with a Feature attribute, adds more commands, tool windows and
 * an options page. Every button binding goes through RegisterCommand, and some handler instances
 * are shared by several button IDs. ShowControllerUI requests are answered by opening either a
 * controller module or program, or a local file chosen by its extension.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using RobotStudio.API;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Rapid.Commands;
using RobotStudio.UI.Rapid.Controls;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using SearchResultControl = RobotStudio.UI.Rapid.SearchResultsControl;
using Slps.ProtectionAttributes;
using RobotStudio.Resources;

namespace RobotStudio.UI.Rapid
{
  public static class Setup
  {
    public static void Initialize()
    {
      // Parse requests from documents go to a threaded dispatcher installed as the ambient
      // default.
      AmbientParseRequestDispatcherProvider.Dispatcher = new ThreadedParseRequestDispatcher();

      // The factories are delegates, so each use builds a fresh language or document; the two
      // flags are passed straight to the language constructor.
      RapidTaskContext.SyntaxLanguageFactory = (minimal, inMemory) => new RapidSyntaxLanguage(minimal, inMemory);

      RapidTaskContext.CodeDocumentFactory = () => new EditorDocument();
	  
      RegisterCommand("RapidEditorFromFolderCompare",  new RapidEditorFromFolderCompareCommand());
      RegisterCommand("TextEditorFromFolderCompare",  new TextEditorFromFolderCompareCommand());

      RegisterCommand("RapidEditorShow", new ShowRapidEditor());

      RegisterCommand("TextEditorShow", new ShowTextEditor());

      RegisterCommand("ProgramNewModule", new NewModule());

      // One LoadModule instance is registered under two button IDs, so any state it holds is
      // shared by both buttons.
      LoadModule loadCommand = new LoadModule();
      RegisterCommand("ProgramLoadModule", loadCommand);
      RegisterCommand("ProgramLoadModuleFromCtrl", loadCommand);

      SaveModuleAs saveCommand = new SaveModuleAs();
      RegisterCommand("ProgramSaveModuleAs", saveCommand);

      RegisterCommand("ProgramSaveModuleToCtrl", new SaveModuleToCtrl());

      // One RapidStart instance is created per execution mode, and each button gets its own.
      RegisterCommand("RapidStart", new RapidStart(RobExecutionMode.Continuous));

      RegisterCommand("RapidStepIn", new RapidStart(RobExecutionMode.StepInto));
      RegisterCommand("RapidStepOut", new RapidStart(RobExecutionMode.StepOut));
      RegisterCommand("RapidStepOver", new RapidStart(RobExecutionMode.StepOver));

      // The two stop buttons differ only in the flag passed to RapidStop.
      RegisterCommand("RapidStop", new RapidStop(false));
      RegisterCommand("RapidStopAllSelected", new RapidStop(true));

      LoadProgram loadProgram = new LoadProgram();
      RegisterCommand("ProgramLoadProgram", loadProgram);
      RegisterCommand("ProgramLoadProgramFromCtrl", loadProgram);

      // The same SaveProgramAs instance serves both the save-as ID and the save-to-controller ID.
      SaveProgramAs saveProgramAs = new SaveProgramAs();
      RegisterCommand("ProgramSaveProgramAs", saveProgramAs);
      RegisterCommand("ProgramSaveProgramToCtrl", saveProgramAs);

      RegisterCommand("ProgramDeleteProgram", new DeleteProgram());
      RegisterCommand("ProgramRenameProgram", new RenameProgram());

      RegisterCommand("RapidTaskActive", new ActivateRapidTask());
      RegisterCommand("RapidTaskStart", new StartRapidTask());
      RegisterCommand("RapidTaskStop", new StopRapidTask());

      // Unlike the shared handlers above, each run-mode button gets a separate RunMode instance.
      RegisterCommand("ControllerRunModeSingleCycle", new RunMode());
      RegisterCommand("ControllerRunModeContinuous", new RunMode());

      RegisterCommand("ProgramSetPPMain", new SetProgramPointerToMain());
      RegisterCommand("ProgramSetPPRoutine", new SetProgramPointerToRoutine());

      RegisterCommand("ProgramShowMP", new ShowMotionPointer());

      RegisterCommand("ProgramShowPP", new ShowProgramPointer());

      RegisterCommand("RapidCheckProgram", new CheckRapidProgram());

      RegisterCommand("ProgramFollowPP", new FollowProgramPointer());

      RegisterCommand("ProgramUpdatePP", new UpdateProgramPointer());
      
      RegisterCommand("IODataEditor", new ShowIODataEditor());

      // This group's items are not fixed here; grp_DisplayCommandGroup adds them each time the
      // group is displayed.
      var grp = CommandBarButtonGroup.FromID("ShowProgramPointerGroup");
      grp.DisplayCommandGroup += grp_DisplayCommandGroup;

      // add search control to the toolbar
      CommandBarCustomControl quickFindCustomControl = 
        CommandBarCustomControl.FromID("EditQuickFind");
      quickFindCustomControl.Control = new QuickFindEditBox();

      // add "goto line number" to the top tool strip
      CommandBarCustomControl gotoLineNumberControl = 
        CommandBarCustomControl.FromID("RapidEditorGotoLine");
      gotoLineNumberControl.Control = new GoToLineEditBox();

      // add "jump to" combobox to the top tool strip
      CommandBarCustomControl jumpToDeclControl = CommandBarCustomControl.FromID("RapidEditorJumpTo");
      jumpToDeclControl.Control = new JumpToEditBox();

      // Controller-related show requests are routed to ControllerManagerInternal_ShowControllerUI,
      // which decides whether the editor opens them.
      ControllerManagerInternal.ShowControllerUI += ControllerManagerInternal_ShowControllerUI;

      UIEnvironment.Windows["SearchResults"].Control =
         new DelayLoadedWpfControlHost(new SearchResultControl());

      UIEnvironment.ApplicationMenu.OptionsPages.Add(new EditorOptionsPage());

      CodeSnippetManager.Initialize();
      // Asynchronous symbol errors are logged through the application logger and not raised
      // further.
      ControllerSymbolManager.AsyncError += e =>
      {
        ApplicationLogger.LogException(e);
      };
      // The wait cursor covers the diff window's construction and its addition to the window list;
      // the new window is returned to the caller.
      RobotStudioWindowsForwarder.OnShowDiffWindow = (caption1, text1, caption2, text2, textType) =>
      {
        Cursor.Current = Cursors.WaitCursor;
        DiffFileWindow window = new DiffFileWindow(caption1, caption2, text1, text2, textType);
        window.SetCategoryToCompare();
        UIEnvironment.Windows.Add(window);
        Cursor.Current = Cursors.Default;

        return window;
      };
      TextEditorNavigator.Initialize();
      RapidAutoSaveManager.Initialize();
      EditorManagement.Initialize();
    }

    /// <summary>
    /// Show-PP and show-MP buttons are always added. The third button depends on the selected
    /// controller's connection: a low-bandwidth connection gets ProgramUpdatePP, and any other case
    /// gets ProgramFollowPP, including when no controller is selected (rc is null).
    /// </summary>
    static void grp_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e)
    {
      var ci = ControllerManager.SelectedControllerObject;
      var rc = ci != null ? ci.Root.RobControllerConnection : null;

      e.AddItem(CommandBarButton.FromID("ProgramShowPP"));
      e.AddItem(CommandBarButton.FromID("ProgramShowMP"));

      if (rc != null && rc.LowBandwidthConnection)
      {
        e.AddItem(CommandBarButton.FromID("ProgramUpdatePP"));
      }
      else
      {
        e.AddItem(CommandBarButton.FromID("ProgramFollowPP"));
      }
    }

    [Feature("Premium")]
    public static void InitializeFull()
    {
      RegisterCommand("RapidDataEditor", new Commands.RapidDataEditor());

      RegisterCommand("RobtargetAdjust", new RobtargetAdjust());

      RegisterCommand("RapidIgnoreBreakpoints", new IgnoreBreakpoints());

      // One profiler object handles all four profiler button IDs.
      RapidProfiler profiler = new RapidProfiler();

      RegisterCommand("RapidProfilerStart", profiler);
      RegisterCommand("RapidProfilerStop", profiler);
      RegisterCommand("RapidProfilerAnalyze", profiler);
      RegisterCommand("RapidProfilerBrowse", profiler);

      RapidCompare compareCmd = new RapidCompare();
      RegisterCommand("RapidCompareFolders", compareCmd);
      RegisterCommand("RapidCompareFiles", compareCmd);
      RegisterCommand("RapidCompareModuleWithEditor", new ModuleCompareWithEditor());
      RegisterCommand("RapidCompareModuleWithFile", new ModuleCompareToFile());

      UIEnvironment.Windows["RapidWatch"].Control =
         new DelayLoadedWpfControlHost(new RapidWatchControl());

      UIEnvironment.Windows["RapidCallStack"].Control =
         new DelayLoadedWpfControlHost(new RapidCallStackControl());

      UIEnvironment.Windows["RapidBreakpoints"].Control =
         new DelayLoadedWpfControlHost(new RapidBreakpointsControl());

      UIEnvironment.ApplicationMenu.OptionsPages.Add(new RapidProfilerOptions());
    }

    private static void ControllerManagerInternal_ShowControllerUI(object sender, ShowControllerUIEventArgs e)
    {
      // A null event or empty URL is ignored, and Handled stays at its incoming value.
      if (e == null || String.IsNullOrEmpty(e.Url))
      {
        return;
      }

      // The URL is resolved as a controller object first; it is treated as a local file path only
      // when no reference comes back.
      ControllerObjectReference co = ControllerManagerInternal.GetObjectReference(e.Url, true);
      if (co != null)
      {
        // Only modules and RAPID programs are opened. Other controller object types return without
        // setting Handled.
        if ((co.ObjectType == ControllerObjectType.Module) ||
            (co.ObjectType == ControllerObjectType.RapidProgram))
        {
          // Handled is set before the open attempt, so the request counts as handled even if
          // opening throws; in that case the exception is only logged.
          e.Handled = true;
          try
          {
            TextEditorWindow window = RapidEditorPresenter.OpenFromUrl(ControllerManagerInternal.GetRobControllerConnection(co), co.RelativeUrl, true).PumpingResult();
            // An int in e.Data is taken as a 1-based line number. TextPosition is zero-based, so
            // Data 10 puts the caret at line index 9, column 0.
            if (window != null && e.Data is int)
            {
              RapidEditorPresenter.SetCaretPosition(window.SyntaxEditor, new TextPosition(((int)e.Data) - 1, 0));
            }
          }
          catch (Exception ex)
          {
            ApplicationLogger.LogException(ex);
          }
        }
      }
      else if (System.IO.File.Exists(e.Url))
      {
        DocumentWindow window;
        // The extension is upper-cased with invariant culture, so "a.mod" and "a.MOD" both match
        // ".MOD". Extensions without a case leave Handled unchanged.
        string ext = System.IO.Path.GetExtension(e.Url).ToUpperInvariant();
        switch (ext)
        {
          case ".CFG":
            window = CfgTextEditorPresenter.Open(e.Url, false);
            // Handled is true only when the presenter returned a window.
            e.Handled = window != null;
            break;
          case ".PRG":
          case ".SYS":
          case ".MOD":
            window = RapidEditorPresenter.OpenFromFile(e.Url, true);
            e.Handled = window != null;
            break;
          case ".TXT":
            window = GenericTextEditorPresenter.Open(e.Url, GenericTextEditorLanguages.PlainText);
            e.Handled = window != null;
            break;
          case ".XML":
          case ".CFGEDITS":
            window = GenericTextEditorPresenter.Open(e.Url, GenericTextEditorLanguages.Xml);
            e.Handled = window != null;
            break;
          case ".PY":
            window = GenericTextEditorPresenter.Open(e.Url, GenericTextEditorLanguages.Python);
            e.Handled = window != null;
            break;
        }
      }
    }

    /// <summary>
    /// Binds a handler to the command-bar button with the given ID. If no button exists for that
    /// ID, the handler is not registered and nothing is reported.
    /// </summary>
    private static void RegisterCommand(string cmdId, CommandHandlerBase cmdHandler)
    {
      CommandBarButton cmd = CommandBarButton.FromID(cmdId);
      if (cmd == null)
      {
        return;
      }
      cmdHandler.Register(cmd);
    }
  }
}
