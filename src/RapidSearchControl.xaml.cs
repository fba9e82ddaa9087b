/*
 * Runs one Find/Replace tool window for RAPID text. A static constructor loads the recent find
 * strings, replace strings, folders and last location from RobotStudio options into one shared
 * view model. ShowWindow builds the window on first use, seeding the find text from the active
 * editor, or reactivates the open one. Find Next and Replace act on the active text editor through
 * editor search options, while Find All and Replace All hand a RapidSearchSpec to
 * RapidSearchManager to search a document, selection, task, system or folder. Each action reorders
 * the recent lists, and closing the window writes them back to options and clears the static
 * window reference.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.Rapid.Language;
using DRAVEVIOInternal.GUISupport;
using System.IO;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using UI = RobotStudio.UI;

namespace RobotStudio.UI.Rapid
{
	/// <summary>
	/// Interaction logic for RapidSearchControl.xaml
	/// </summary>
    public partial class RapidSearchControl : UserControl
    {
        #region static stuff - res/opt
        /// <summary>
        /// Members are cast to int and used directly as the tab control's SelectedIndex, so Find
        /// selects tab 0 and Replace tab 1; their order is the tab order.
        /// </summary>
        public enum Tabs
        {
            Find,
            Replace
        }
        /// <summary>
        /// The fixed locations saved as tokens. The open and close logic reads them as LocationItems
        /// 0, 1 and 3 (2 is the current task), not through these values.
        /// </summary>
        public enum SpecialLocations
        {
            Document,
            Controller,
            Selection,
        }
        /// <summary>
        /// The single open search window, or null when none is open. It is static, so all editors
        /// share one window, and _window_Closed resets it to null so the next ShowWindow builds a
        /// new one.
        /// </summary>
        static System.Windows.Window  _window;
        /// <summary>
        /// Shared view model, created once and set as the DataContext of every control instance, so
        /// the find text, options and recent lists survive closing and reopening the window.
        /// </summary>
        static VmRapidSearch _vm;
        /// <summary>
        /// Runs once before the first use of the class. A value that is missing or not of the
        /// expected type is skipped because of the as casts.
        /// </summary>
        static RapidSearchControl()
        {
            _vm = new VmRapidSearch();
            var recentFind = DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "RapidEditor.RecentFind") as string[];
            if (recentFind != null)
            {
                foreach (var s in recentFind)
                {
                    _vm.FindItems.Add(s);
                }
            }
            var recentReplace = DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "RapidEditor.RecentReplace") as string[];
            if (recentReplace != null)
            {
                foreach (var s in recentReplace)
                {
                    _vm.ReplaceWithItems.Add(s);
                }
            }
            // Saved locations exclude the fixed entries (_window_Closed skips
            // DefaultLocationsCount items), so appending them after the view model's defaults
            // rebuilds the full list.
            var recentLocations = DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "RapidEditor.RecentFindLocations") as string[];
            if (recentLocations != null)
            {
                foreach (var s in recentLocations)
                {
                    _vm.LocationItems.Add(s);
                }
            }
            var lastLocation = DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "RapidEditor.RecentFindLocation") as string;
            if (!string.IsNullOrEmpty(lastLocation))
            {
                // Fixed locations are stored as tokens rather than display text, and here they map
                // back to index 0, 1 or 3, so a stored value is still recognised if the display
                // text changes.
                if(lastLocation == "{doc}")
                {
                    // Assumes the view model already holds the default locations at indexes 0 to
                    // 3. If it holds fewer, this indexing throws inside the static constructor.
                    _vm.LocationText = _vm.LocationItems[0];
                }
                else if(lastLocation == "{ctrl}")
                {
                    _vm.LocationText = _vm.LocationItems[1];
                }
                else if(lastLocation == "{sel}")
                {
                    _vm.LocationText = _vm.LocationItems[3];
                }
                else
                {
                    // Any other stored value, such as a folder path or the current-task text, is
                    // restored as plain text and need not appear in LocationItems.
                    _vm.LocationText = lastLocation;
                }
            }
        }
        /// <summary>
        /// Caps FindItems and LocationItems in UpdateFindCombos. For locations the fixed entries
        /// count toward the cap, so fewer than 10 folders are kept.
        /// </summary>
        const int MaxNumRecentItems = 10;
        #endregion

        #region constructor - and singleton stuff
        /// <summary>
        /// Private, so instances are only made by ShowWindow, and every binding resolves against
        /// the shared static view model.
        /// </summary>
        private RapidSearchControl()
        {
            InitializeComponent();
            this.DataContext = _vm;
        }
        /// <summary>
        /// If no window exists, builds a 300 wide tool window whose height follows its content,
        /// centred on its owner, seeds FindText and shows it; otherwise it only activates the open
        /// window, keeping its current find text. Both paths then select the requested tab and
        /// focus that tab's find box.
        /// </summary>
        public static void ShowWindow(Tabs tab, ActiproSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor syntaxEditor)
        {
            if (_window == null)
            {
                // Create windows
                _window = new System.Windows.Window();
                _window.Content = new RapidSearchControl();
                _window.WindowStyle = WindowStyle.ToolWindow;
                _window.Width = 300;
                _window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                _window.SizeToContent = SizeToContent.Height;
                _window.ShowInTaskbar = false;
                _window.ShowActivated = true;
                _window.Background = SystemColors.ControlBrush;
                _window.Title = Resource.WindowCaptionFindReplace;            

                if (syntaxEditor != null)
                {
                    var av = syntaxEditor.ActiveView;
                    // The selection is used only when it is non-empty, lies on one line and is a
                    // continuous stream rather than a block; in every other case the trimmed word
                    // at the caret is used, which may be empty.
                    if (!av.Selection.IsZeroLength && av.Selection.StartPosition.Line == av.Selection.EndPosition.Line && av.Selection.Mode == ActiproSoftware.Windows.Controls.SyntaxEditor.SelectionModes.ContinuousStream)
                    {
                        // Single line selection, use it as search
                        _vm.FindText = av.Selection.SnapshotRange.Text;
                    }
                    else
                    {
                        _vm.FindText = av.GetCurrentWordText().Trim();
                    }
                }
                // Lets a modeless WPF window receive keyboard input when it is opened from a
                // Windows Forms host; it is set before Show.
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(_window);
                _window.Closed += _window_Closed;
                _window.PreviewKeyDown += _window_PreviewKeyDown;
                RobotStudio.API.Internal.WpfUtils.SetOwner(_window, null);
                _window.Show();

            }
            else
            {
                _window.Activate();
            }

            // Reached on both paths, so calling ShowWindow with the other tab switches an already
            // open window to it.
            var ctrl = (RapidSearchControl)_window.Content;
            ctrl._tabControl.SelectedIndex = (int)tab;
            if (tab == Tabs.Find)
                ctrl._findText1.Focus();
            else
                ctrl._findText2.Focus();
        }

        /// <summary>
        /// Escape anywhere in the window closes it, which runs _window_Closed and so also saves the
        /// recent lists.
        /// </summary>
        private static void _window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _window.Close();
            }
        }

        /// <summary>
        /// Find and replace lists are saved whole; locations are saved without the first
        /// DefaultLocationsCount entries. LocationText equal to entry 0, 1 or 3 becomes a token,
        /// while entry 2 (the current task) is saved as its display text. The handlers are detached
        /// and _window cleared so the next ShowWindow creates a fresh window and control.
        /// </summary>
        private static void _window_Closed(object sender, EventArgs e)
        {
            string[] recentFind = _vm.FindItems.ToArray();
            DRAVEVIO.Robotics.RobotStudio.Options.SetValue("RobotStudio", "RapidEditor.RecentFind", recentFind);
            string[] recentReplace = _vm.ReplaceWithItems.ToArray();
            DRAVEVIO.Robotics.RobotStudio.Options.SetValue("RobotStudio", "RapidEditor.RecentReplace", recentReplace);
            string[] recentLocations = _vm.LocationItems.Skip(_vm.DefaultLocationsCount).ToArray();
            DRAVEVIO.Robotics.RobotStudio.Options.SetValue("RobotStudio", "RapidEditor.RecentFindLocations", recentLocations);
            string save = _vm.LocationText;
            if (_vm.LocationText == _vm.LocationItems[0])
            {
                save = "{doc}";
            }
            else if (_vm.LocationText == _vm.LocationItems[1])
            {
                save = "{ctrl}";
            }
            else if (_vm.LocationText == _vm.LocationItems[3])
            {
                save = "{sel}";
            }
            DRAVEVIO.Robotics.RobotStudio.Options.SetValue("RobotStudio", "RapidEditor.RecentFindLocation", save);
            _window.Closed -= _window_Closed;
            _window.PreviewKeyDown -= _window_PreviewKeyDown;
            _window = null;
        }
        #endregion

        #region basic stuff
        /// <summary>
        /// An async void handler, so exceptions must be caught here; a failure is logged and the
        /// window stays open because Close follows the await. A null spec skips the search, yet the
        /// lists are still updated and the window closes.
        /// </summary>
        private async void FindAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var spec = CreateSearchSpec();
                if (spec != null)
                {
                    await RapidSearchManager.FindOrReplaceText(spec);
                }
                UpdateFindCombos();
                _window.Close();
            }
            catch (Exception ex)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }
        /// <summary>
        /// Moves the used text to the front of its recent list. Example: FindItems a, b, c with
        /// FindText c removes index 2, finds 2 below the cap of 10 and inserts c at 0, giving c, a,
        /// b. A new text with 10 items drops the last one first, so the count stays 10.
        /// </summary>
        private void UpdateFindCombos()
        {
            // Update recent find
            if (!string.IsNullOrEmpty(_vm.FindText))
            {
                var find = _vm.FindText;
                var idx = _vm.FindItems.IndexOf(find);
                if (idx >= 0)
                {
                    _vm.FindItems.RemoveAt(idx);
                }
                if (_vm.FindItems.Count >= MaxNumRecentItems)
                {
                    _vm.FindItems.RemoveAt(_vm.FindItems.Count - 1);
                }
                _vm.FindItems.Insert(0, find);
                _vm.FindText = find;
            }
            // Update recent location
            if (System.IO.Directory.Exists(_vm.LocationText))
            {
                // Only a location that exists as a folder on disk is recorded.
                var loc = _vm.LocationText;
                var idx = _vm.LocationItems.IndexOf(loc);
                // Entries below DefaultLocationsCount belong to the fixed locations and are never
                // removed. New folders are inserted just after them.
                if (idx >= _vm.DefaultLocationsCount)
                {
                    _vm.LocationItems.RemoveAt(idx);
                }
                if (_vm.LocationItems.Count >= MaxNumRecentItems)
                {
                    _vm.LocationItems.RemoveAt(_vm.LocationItems.Count - 1);
                }
                // Example with 4 fixed entries: a folder at index 6 is removed and reinserted at
                // 4, becoming the newest; a folder not yet listed (index -1) is inserted at 4. A
                // fixed entry is neither removed nor inserted, though the cap above can still drop
                // the last item.
                if (idx < 0 || idx >= _vm.DefaultLocationsCount)
                {
                    _vm.LocationItems.Insert(_vm.DefaultLocationsCount, loc);
                }
                _vm.LocationText = loc;
            }
        }
        /// <summary>
        /// Maps LocationText, compared against resource display strings, to what and where to
        /// search, and returns null when that location cannot be served. If the active editor's Tag
        /// is a URI with a controller backup, system and task searches use the backup's folders as
        /// local files instead of a controller.
        /// </summary>
        private RapidSearchSpec CreateSearchSpec()
        {
            var spec = new RapidSearchSpec
            {
                Text = _vm.FindText,
                MatchCase = _vm.MatchCase,
                WholeWord = _vm.MatchWholeWord,
            };
            Controller.ControllerBackup backup = null;
            TextEditorWindow te = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            var uri = te?.Tag as string;
            if (uri != null)
            {
                backup = Controller.FileManager.GetBackup(uri);
            }
            // Document and Selection share this branch; Selection only adds the editor's selected
            // ranges as SearchRanges.
            if (_vm.LocationText == Resource.FindReplaceLocationCurrentDoc || _vm.LocationText == Resource.FindReplaceLocationSelection)
            {
                if (te != null)
                {
                    // The editor type picks the source: controller memory for the online editor,
                    // controller files under the Home environment folder for the offline editor,
                    // and a local file otherwise.
                    if (te is RapidControllerTextEditorWindow)
                    {
                        //online
                        spec.Connection = (te as RapidControllerTextEditorWindow).Connection;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.ControllerMemory;
                    }
                    else if (te is ControllerFileItemTextEditorWindow)
                    {
                        //offline
                        spec.Connection = (te as ControllerFileItemTextEditorWindow).Connection;
                        spec.Location = spec.Connection.GetRetained().EnvironmentVars.Result.Home;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.ControllerFile;
                    }
                    else
                    {
                        // Pure local file
                        spec.Connection = null;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.LocalFile;
                    }
                    spec.Document = te.SyntaxEditor.Document;
                    if (_vm.LocationText == Resource.FindReplaceLocationSelection)
                    {
                        spec.SearchRanges = te.SyntaxEditor.ActiveView.Selection.GetTextRanges();
                    }
                }
                else
                {
                    spec = null; // Invalid
                }
            }
            else if (_vm.LocationText == Resource.FindReplaceLocationCurrentSys)
            {
                // A backup is preferred over the selected controller. A virtual controller is
                // searched in memory and in its Home folder files, a real one only in memory.
                var controllerReference = DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerManager.SelectedControllerObject;
                if (backup != null)
                {
                    spec.Location = backup.FolderPath;
                    spec.SourceTypes = RapidSearchSpec.SearchSourceType.LocalFile;
                }
                else if (controllerReference != null)
                {
                    spec.Connection = controllerReference.RobControllerConnection;
                    if (controllerReference.RobControllerConnection.ControllerInfo.Type == RobCtrlType.Virtual)
                    {
                        spec.Location = spec.Connection.GetRetained().EnvironmentVars.Result.Home;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.ControllerMemory | RapidSearchSpec.SearchSourceType.ControllerFile;
                    }
                    else
                    {
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.ControllerMemory;
                    }
                }
                else
                {
                    spec = null; // Invalid
                }
            }
            else if (_vm.LocationText == Resource.FindReplaceLocationCurrentTask)
            {
                var controllerReference = DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerManager.SelectedControllerObject;
                if (backup!=null)
                {
                    // te is not null here, because backup is only set from the active editor's
                    // Tag. The backup task whose TaskContext matches the document's is searched;
                    // if none matches, the whole backup folder is.
                    var taskContext = te.SyntaxEditor.Document.RapidTaskContext();
                    var f = backup.Tasks.FirstOrDefault(t => t.TaskContext == taskContext);
                    if (f != null)
                    {
                        spec.Location = f.FolderPath;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.LocalFile;
                    }
                    else
                    {
                        spec.Location = backup.FolderPath;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.LocalFile;
                    }
                }
                else
                {
                    // Without a backup, the selected controller object must be a task reference,
                    // task root or RAPID domain; the task name is taken from its relative URL.
                    if (controllerReference != null &&
                        (controllerReference.ObjectType == DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerObjectType.TaskReference ||
                        controllerReference.ObjectType == DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerObjectType.TaskRoot ||
                        controllerReference.ObjectType == DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerObjectType.RapidDomain))
                    {
                        spec.Connection = controllerReference.RobControllerConnection;
                        spec.TaskName = new RapidUrl(controllerReference.RelativeUrl).TaskName;
                        spec.SourceTypes = RapidSearchSpec.SearchSourceType.ControllerMemory;
                    }
                    else
                    {
                        spec = null; // Invalid
                    }
                }
            }
            else if (Directory.Exists(_vm.LocationText))
            {
                // Any other location text is treated as a folder path and searched as local files
                // when it exists.
                spec.Location = _vm.LocationText;
                spec.SourceTypes = RapidSearchSpec.SearchSourceType.LocalFile;
            }
            else
            {
                spec = null; // Invalid
            }
            return spec;
        }
        #endregion

        #region find replace - actions
        /// <summary>
        /// Searches once in the active editor. Focus moves to the editor only on a match, so the
        /// search window keeps focus otherwise; the recent lists are updated either way.
        /// </summary>
        private void FindNext_Click(object sender, RoutedEventArgs e)
        {
            var te = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            if (te != null && te.FindText(CreateEditorSearchOptions()))
            {
                te.SyntaxEditor.Focus();
            }
            UpdateFindCombos();
        }
        
        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            var te = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            if (te != null)
            {
                // Only the online controller editor has a connection to check; for offline and
                // local editors conn is null and CheckMastership passes.
                var conn = te is RapidControllerTextEditorWindow ? (te as RapidControllerTextEditorWindow).Connection : null;
                if (!CheckMastership(conn)) return;
                te.ReplaceText(CreateEditorSearchOptions());
            }
            UpdateFindCombos();
        }

        /// <summary>
        /// Normal searches the text as typed rather than as a pattern; the same options serve both
        /// Find Next and Replace.
        /// </summary>
        private ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions CreateEditorSearchOptions()
        {
            return new ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions()
            {
                FindText = _vm.FindText,
                PatternProvider = ActiproSoftware.Text.Searching.SearchPatternProviders.Normal,
                MatchCase = _vm.MatchCase,
                MatchWholeWord = _vm.MatchWholeWord,
                ReplaceText = _vm.ReplaceWithText,
            };
        }
        /// <summary>
        /// Like FindAll_Click, except that a failed mastership check returns before the lists are
        /// updated and before the window closes. ReplaceWith is set only here, so the spec built
        /// for Find All carries no replacement.
        /// </summary>
        private async void ReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            try
            { 
                var spec = CreateSearchSpec();
                if (spec != null)
                {
                    if (!CheckMastership(spec.Connection)) return;
                    spec.ReplaceWith = _vm.ReplaceWithText;
                    await RapidSearchManager.FindOrReplaceText(spec);
                }
                UpdateFindCombos();
                _window.Close();
            }
            catch (Exception ex)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns false only when the connection uses the manual mastership policy and does not
        /// hold Motion mastership, logging an error message; a null connection, as for local files,
        /// always passes.
        /// </summary>
        private bool CheckMastership(RobControllerConnection conn)
        {
            if (conn != null)
            {
                if (conn.Mastership.Policy == RobMastershipPolicy.Manual && !conn.GetRetained().State.HasMaster(RobMastershipResource.Motion))
                {
                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(Resource.ReplaceNeedWriteAccess, LogMessageSeverity.Error));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The folder browser starts at the current location text, and only OK writes the chosen
        /// folder back; it joins the recent folders only after a later search action runs
        /// UpdateFindCombos.
        /// </summary>
        private void Location_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DRAVEVIOInternal.GUISupport.ShellFolderBrowser();
            dlg.SelectedPath = _vm.LocationText;
            if (dlg.ShowDialog(UIEnvironment.MainWindow) == System.Windows.Forms.DialogResult.OK)
            {
                _vm.LocationText = dlg.SelectedPath;
            }
        }
        #endregion
    }
}
