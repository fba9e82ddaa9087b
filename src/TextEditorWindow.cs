/*
 * Hosts a WPF syntax editor inside a Windows Forms document window and connects shared command bar
 * buttons to it. The constructor routes command IDs in two ways: IDs in _commandMap become the
 * editor's routed commands, and the others go to this class's update and execute switches.
 * Language-specific buttons, context menus, help and completion go to the ITextEditorLanguage
 * passed in. Static handlers reapply options to every open editor, and on exit they close all
 * editors, cancelling the exit if one refuses. Save and SaveAs write with the language's encoding
 * and CRLF endings, and the last find options are kept so F3 and Shift+F3 can repeat the search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows;
using System.Linq;
using System.Runtime.InteropServices;

using ActiproSoftware.Text;
using ActiproSoftware.Text.Searching;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.EditActions;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;

using RobotStudio.UI.Controller;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;

using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Window = DRAVEVIO.Robotics.RobotStudio.Environment.Window;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Abstract base for editor document windows. Printing uses the editor's print settings, and
    /// zoom passes straight through to the editor's ZoomLevel. Derived classes must supply
    /// TextEditorWindow_Closing, which the constructor attaches to Closing.
    /// </summary>
    public abstract class TextEditorWindow : DocumentWindow, IWpfPrintableWindow, IZoomableWindow
    {
        /// <summary>
        /// Windows Forms host that carries the WPF TextEditorControl and becomes the window's
        /// Control. Its FocusElement is set to the editor whenever the document's parse data
        /// changes.
        /// </summary>
        private FocusableElementHost _elemHost;
        /// <summary>
        /// WPF control that owns the SyntaxEditor; derived classes can reach it directly.
        /// </summary>
        protected TextEditorControl _textEditorControl;
        /// <summary>
        /// Options from the last FindText or ReplaceText call. They stay null until a search
        /// starts, and F3 handling does nothing while they are null.
        /// </summary>
        private EditorSearchOptions _findOptions = null;

        /// <summary>
        /// Supplies language-specific commands, context menus, help, completion and file settings;
        /// it is set once in the constructor.
        /// </summary>
        private ITextEditorLanguage _textEditorLanguage;

        /// <summary>
        /// Set by DocumentParseDataChanged and cleared on the next UserInterfaceUpdate, so the
        /// parse snapshot is re-read at most once per UI pass rather than on every parse event.
        /// </summary>
        private bool _parseDataUpdated = false;
        /// <summary>
        /// Snapshot that the latest LL parse data was built from. It is null when there is no parse
        /// data or the parse data is not ILLParseData.
        /// </summary>
        private ITextSnapshot _parseSnapshot = null;

        /// <summary>
        /// Runs once for the type, not once per window, so the close-all, options-changed and exit
        /// handlers are attached a single time. They act on every TextEditorWindow found in
        /// UIEnvironment.Windows.
        /// </summary>
        static TextEditorWindow()
        {
            // The close-all button is enabled by default and closes every editor window, not only
            // the active one.
            var closeAllDocumentWindowsButton = CommandBarButton.FromID("WindowCloseAllEditorDocuments");
            closeAllDocumentWindowsButton.DefaultEnabled = true;
            closeAllDocumentWindowsButton.ExecuteCommand += delegate { CloseAllEditors (); };
            Options.Changed += Options_Changed;
            UIEnvironment.Exiting += UIEnvironment_Exiting;
        }

        protected abstract void TextEditorWindow_Closing (object sender, CancelEventArgs e);

        [DllImport("user32.dll")]
        protected static extern int MapVirtualKey(uint uCode, uint uMapType);
        /// <summary>
        /// Maps command bar IDs to the editor's routed commands. An ID found here is enabled and
        /// executed by the SyntaxEditor rather than by ExecuteCommand. Dictionary.Add throws on a
        /// duplicate ID, so each ID may be mapped once.
        /// </summary>
        private Dictionary<string, RoutedUICommand> _commandMap = new Dictionary<string, RoutedUICommand>();

        /// <summary>
        /// The language is stored and told about this window first, because the later steps query
        /// it for subscribed buttons and most editor event handlers forward to it.
        /// </summary>
        protected TextEditorWindow(RobotStudio.UI.Rapid.ITextEditorLanguage editorLanguage)
        {
            this._textEditorLanguage = editorLanguage;
            editorLanguage.SetTextEditorWindow(this);
            // Hides ribbon tabs by default and marks only the RAPID and Controller tabs as visible
            // for this window.
            this.DefaultTabVisibility = false;
            this.SetTabVisibility("RAPID", true);
            this.SetTabVisibility("Controller", true);

            _textEditorControl = new TextEditorControl();

            // The WPF editor control is wrapped in a focusable element host so it can sit in the
            // Forms-based document window.
            _elemHost = new FocusableElementHost();
            _elemHost.BackColor = System.Drawing.SystemColors.Window;
            _elemHost.Child = _textEditorControl;
            this.Control = _elemHost;

            // Adds the close-all command to this window's menu; its handler was attached once in
            // the static constructor.
            this.Menu.Controls.Add("WindowCloseAllEditorDocuments");

            // map commands
            MapCommand("EditCut", EditorCommands.CutToClipboard);
            MapCommand("EditCopy", EditorCommands.CopyToClipboard);
            MapCommand("EditPaste", EditorCommands.PasteFromClipboard);
            MapCommand("EditUndo", EditorCommands.Undo);
            MapCommand("EditRedo", EditorCommands.Redo);
            MapCommand("EditDelete", EditorCommands.Delete);
            MapCommand("EditSelectAll", EditorCommands.SelectAll);
            MapCommand("TextEditorCommentLines", EditorCommands.CommentLines);
            MapCommand("TextEditorUncommentLines", EditorCommands.UncommentLines);
            MapCommand("TextEditorFormatDocument", EditorCommands.FormatDocument);
            MapCommand("TextEditorFormatSelection", EditorCommands.FormatSelection);
            MapCommand("TextEditorIndent", EditorCommands.Indent);
            MapCommand("TextEditorUnindent", EditorCommands.Outdent);
            MapCommand("TextEditorSpacesToTabs", EditorCommands.ConvertSpacesToTabs);
            MapCommand("TextEditorTabsToSpaces", EditorCommands.ConvertTabsToSpaces);
            MapCommand("TextEditorToggleOutlining", EditorCommands.ToggleOutliningExpansion);
            MapCommand("TextEditorToggleAllOutlining", EditorCommands.ToggleAllOutliningExpansion);

            // These IDs have no routed editor command. Their enabled state and action come from
            // the switches in TextEditorWindow_UpdateCommandUI and ExecuteCommand.
            RegisterCommand("EditFind");
            RegisterCommand("EditReplace");
            RegisterCommand("HelpHelp");
            RegisterCommand("FileSave");
            RegisterCommand("FileSaveAs");
            RegisterCommand("FileClose");
            RegisterCommand("TextEditorSaveSnippet");
            RegisterCommand("TextEditorOptions");

            // Button groups use their own display and execute events, which are routed to
            // TextEditorWindow_DisplayCommandGroup and TextEditorWindow_ExecuteCommandGroup.
            RegisterButtonGroup("EditUndoList");
            RegisterButtonGroup("EditRedoList");
            RegisterCommand("TextEditorNavigateBackward");
            RegisterCommand("TextEditorNavigateForward");

            // Compare-with-file is wired only at the Premium feature level; otherwise this window
            // attaches no handlers to that button.
            if (AppConfiguration.FeatureLevel == FeatureLevel.Premium)
            {
                RegisterCommand("TextEditorCompareWithFile");
            }

            // Each language button is wired when its level is not Premium or the application runs
            // at Premium. For example, an entry tagged Premium is skipped under any other
            // AppConfiguration.FeatureLevel. IDs for which FromID returns null are skipped as
            // well.
            foreach (KeyValuePair<string, FeatureLevel> item in _textEditorLanguage.GetSubscribedCommandButtons())
            {
                if (item.Value != FeatureLevel.Premium || AppConfiguration.FeatureLevel == FeatureLevel.Premium)
                {
                    CommandBarButton commandBarButton = CommandBarButton.FromID(item.Key);
                    if (commandBarButton != null)
                    {
                        commandBarButton.UpdateCommandUI += delegate(object s, UpdateCommandUIEventArgs e) { _textEditorLanguage.OnUpdateCommand(e); };
                        commandBarButton.ExecuteCommand += delegate(object s, ExecuteCommandEventArgs e) { _textEditorLanguage.OnExecuteCommand(e); };
                        commandBarButton.TrackCommandBarControl += delegate(object s, TrackCommandBarControlEventArgs e) { _textEditorLanguage.OnTrackCommandBarControl(e); };
                    }
                }
            }

            // Language button groups are wired the same way, but with no feature-level check.
            foreach (string commandButtonGroup in _textEditorLanguage.GetSubscribedCommandButtonGroups())
            {
                CommandBarButtonGroup commandBarButtonGroup = CommandBarButtonGroup.FromID(commandButtonGroup);
                if (commandBarButtonGroup != null)
                {
                    commandBarButtonGroup.DisplayCommandGroup += delegate(object s, DisplayCommandGroupEventArgs e) { _textEditorLanguage.OnDisplayCommandGroup(e); };
                    commandBarButtonGroup.ExecuteCommand += delegate(object s, CommandGroupExecuteCommandEventArgs e) { _textEditorLanguage.OnExecuteCommandGroup(e); };
                }
            }

            this.Closed += new EventHandler(TextEditorWindow_Closed);
            this.Closing += new CancelEventHandler(TextEditorWindow_Closing);

            // Key and mouse handlers go on the SyntaxEditor itself: F3 search repeats are handled
            // in KeyDown, and Tab completion in PreviewKeyDown.
            SyntaxEditor.KeyDown += new KeyEventHandler(SyntaxEditor_KeyDown);
            SyntaxEditor.PreviewKeyDown += new KeyEventHandler(SyntaxEditor_PreviewKeyDown);
            SyntaxEditor.MouseDoubleClick += new MouseButtonEventHandler(SyntaxEditor_MouseDoubleClick);
            // A parse change only raises the flag; the snapshot is read later, during the UI
            // update pass.
            SyntaxEditor.DocumentParseDataChanged += delegate(object s, RoutedEventArgs e) { _parseDataUpdated = true; };
            // On each UI update, the parse snapshot is re-read only if parse data changed since
            // the last pass. The language's selected objects are refreshed on every update whether
            // or not the flag was set.
            SyntaxEditor.UserInterfaceUpdate += delegate(object s, RoutedEventArgs e)
            {
                if (_parseDataUpdated)
                {
                    _parseDataUpdated = false;
                    ILLParseData parseData = SyntaxEditor.Document.ParseData as ILLParseData;
                    _parseSnapshot = parseData?.Snapshot;
                }
                _textEditorLanguage.OnRefreshSelectedObjects();
            };

            // The context menu key opens the menu at the caret rather than at the mouse. The caret
            // character's bottom-right corner is offset by the text area viewport, converted to
            // screen coordinates, and divided by the device transform scale. For example, at a
            // scale of 1.5 a screen X of 900 becomes 600.
            SyntaxEditor.PreviewKeyUp += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Apps)
                {
                    IEditorView activeView = SyntaxEditor.ActiveView;
                    TextBounds characterBounds = activeView.GetCharacterBounds(SyntaxEditor.Caret.Position);

                    System.Windows.Rect textAreaViewportBounds = activeView.TextAreaViewportBounds;
                    System.Windows.Point ptScreenSpace = activeView.VisualElement.PointToScreen(new System.Windows.Point(characterBounds.Right + textAreaViewportBounds.Left, characterBounds.Bottom + textAreaViewportBounds.Top));

                    var source = System.Windows.PresentationSource.FromVisual(activeView.VisualElement);
                    double dpiFactorX = source.CompositionTarget.TransformToDevice.M11;
                    double dpiFactorY = source.CompositionTarget.TransformToDevice.M22;

                    ShowContextMenu((int)(ptScreenSpace.X / dpiFactorX), (int)(ptScreenSpace.Y / dpiFactorY));
                    e.Handled = true;
                }
            };

            // Right-clicking in the text area closes any open IntelliPrompt sessions and shows the
            // language's menu at the cursor's screen position. Marking the event handled keeps the
            // editor's own menu from appearing.
            SyntaxEditor.PreviewMouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.OriginalSource is IndicatorMargin)
                {
                    // Don't show context menu over indicator margin. This
                    // way the default context menu of indicator margin 
                    // (Folding, Bookmarks, Breakpoints...) is unaffected.
                    //
                    return;
                }

                SyntaxEditor.IntelliPrompt.CloseAllSessions();
                System.Drawing.Point pt = Cursor.Position;
                ShowContextMenu(pt.X, pt.Y);
                e.Handled = true;
            };

            // A left click can move the caret or selection, so the language refreshes its selected
            // objects when the button is released.
            SyntaxEditor.PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                _textEditorLanguage.OnRefreshSelectedObjects();
            };

            // ActiveWindowChanged is a static event; this subscription is removed again in
            // TextEditorControl_Unloaded.
            Window.ActiveWindowChanged += Window_ActiveWindowChanged;
            _textEditorControl.Unloaded += new RoutedEventHandler(TextEditorControl_Unloaded);

        }

        public RobotStudio.UI.Rapid.ITextEditorLanguage TextEditorLanguage
        {
            get { return _textEditorLanguage; }
        }

        /// <summary>
        /// Detaches the static ActiveWindowChanged handler so the shared event no longer calls into
        /// this window after its control unloads.
        /// </summary>
        private void TextEditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Window.ActiveWindowChanged -= Window_ActiveWindowChanged;
        }

        /// <summary>
        /// Shows the language's menu at the current mouse position in screen coordinates and marks
        /// the event handled.
        /// </summary>
        void _syntaxEditor_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            System.Drawing.Point pt = System.Windows.Forms.Cursor.Position;
            ShowContextMenu(pt.X, pt.Y);
            e.Handled = true;
        }

        private void Window_ActiveWindowChanged(object sender, EventArgs e)
        {
            _textEditorLanguage.OnRefreshSelectedObjects();
        }

        /// <summary>
        /// Context menu paths end here; x and y are screen coordinates, and the menu itself comes
        /// from the language.
        /// </summary>
        private void ShowContextMenu(int x, int y)
        {
            _textEditorLanguage.OnShowContextMenu(x, y);
        }

        /// <summary>
        /// Attaches the document to the editor, then subscribes to its parse-data and modified-flag
        /// events and applies the current options. ApplyOptions reads Document, so the document
        /// must be set first.
        /// </summary>
        internal virtual void SetDocument(IEditorDocument doc)
        {
            SyntaxEditor.Document = doc;
            SyntaxEditor.Document.ParseDataChanged += delegate(object s, ParseDataPropertyChangedEventArgs e) { _elemHost.FocusElement = SyntaxEditor; };

            SyntaxEditor.Document.IsModifiedChanged += Document_IsModifiedChanged;
            ApplyOptions();
        }


        /// <summary>
        /// The editor inside the hosted control; most members of this class act on it and on its
        /// Document.
        /// </summary>
        public SyntaxEditor SyntaxEditor
        {
            get {return _textEditorControl.SyntaxEditor;}
        }

        /// <summary>
        /// Closes each editor window in turn. The first window whose Close returns false cancels
        /// the application exit and leaves the remaining editors open. ToArray copies the list
        /// first so that closing windows cannot change the sequence being enumerated.
        /// </summary>
        static void UIEnvironment_Exiting(object sender, System.ComponentModel.CancelEventArgs e)
        {
            foreach (TextEditorWindow window in UIEnvironment.Windows.OfType<TextEditorWindow>().ToArray())
            {
                e.Cancel = !window.Close();
                if (e.Cancel)
                    break;
            }
        }

        /// <summary>
        /// Hook for derived windows; the base version leaves e unchanged, so it never cancels the
        /// simulator start.
        /// </summary>
        public virtual void OnSimulatorStarting(CancelEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Tells the language that this window has closed.
        /// </summary>
        protected virtual void TextEditorWindow_Closed(object sender, EventArgs e)
        {
            _textEditorLanguage.WindowClosed();
        }

        /// <summary>
        /// Keeps a single trailing asterisk in the caption in step with the modified flag. Any
        /// existing asterisk is stripped first and then re-added only if the document is modified,
        /// so repeated events never stack asterisks. For example, "Module1*" with IsModified false
        /// becomes "Module1".
        /// </summary>
        void Document_IsModifiedChanged(object sender, EventArgs e)
        {
            if (Caption.EndsWith("*"))
            {
                Caption = Caption.Substring(0, Caption.Length - 1);
            }
            if (SyntaxEditor.Document.IsModified)
            {
                Caption += "*";
            }
        }

        /// <summary>
        /// Copies the text editor settings from the options store onto the editor and its document.
        /// The casts expect bool values, and an int for TabSize. Wrap glyphs are shown exactly when
        /// lines wrap by word.
        /// </summary>
        void ApplyOptions()
        {
            SyntaxEditor.IsLineNumberMarginVisible = (bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.ShowLineNumbers");
            SyntaxEditor.IsWhitespaceVisible = (bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.ShowWhitespace");
            SyntaxEditor.IsRulerMarginVisible = (bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio","TextEditor.ShowRuler");
            bool wrapLines = (bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.WrapLines");
            SyntaxEditor.WordWrapMode = wrapLines ? ActiproSoftware.Windows.Controls.SyntaxEditor.WordWrapMode.Word : ActiproSoftware.Windows.Controls.SyntaxEditor.WordWrapMode.None;
            SyntaxEditor.AreWordWrapGlyphsVisible = wrapLines;
            SyntaxEditor.Document.AutoConvertTabsToSpaces = (bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.TabsToSpaces");
            SyntaxEditor.Document.TabSize = (int)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.TabSize");
        }


        /// <summary>
        /// Group IDs for which FromID returns null are ignored.
        /// </summary>
        void RegisterButtonGroup(string id)
        {
            CommandBarButtonGroup button = CommandBarButtonGroup.FromID(id);
            if (button != null)
            {
                button.DisplayCommandGroup += TextEditorWindow_DisplayCommandGroup;
                button.ExecuteCommand += TextEditorWindow_ExecuteCommandGroup;
            }
        }

        void TextEditorWindow_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e)
        {
            switch (e.Id)
            {
                case "EditUndoList":
                    break;
                case "EditRedoList":
                    break;
                default:
                    break;
            }
        }

        void TextEditorWindow_ExecuteCommandGroup(object sender, CommandGroupExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case "EditUndoList":
                    break;
                case "EditRedoList":
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Records the routed command and then subscribes the button like any other command, so the
        /// update and execute handlers find the ID in _commandMap.
        /// </summary>
        void MapCommand(string id, RoutedUICommand routedUICommand)
        {
            _commandMap.Add(id, routedUICommand);
            RegisterCommand(id);
        }

        /// <summary>
        /// Subscribes this window's update and execute handlers to the shared button; an ID that
        /// FromID does not resolve is left without handlers.
        /// </summary>
        void RegisterCommand(string id)
        {
            CommandBarButton button = CommandBarButton.FromID(id);
            if (button != null)
            {
                button.UpdateCommandUI += TextEditorWindow_UpdateCommandUI;
                button.ExecuteCommand += TextEditorWindow_ExecuteCommand;
            }
        }

        /// <summary>
        /// The enabled state is decided in stages. Mapped IDs first ask their routed command
        /// whether it can run on the SyntaxEditor, and TextEditor commands are then narrowed by
        /// read-only state and file type. The switch afterwards sets the state of the unmapped IDs.
        /// For example, ToggleOutlining in an editable plain text file is turned off even if the
        /// editor allows it.
        /// </summary>
        protected virtual void TextEditorWindow_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            ProjectFileTypes fileType = _textEditorLanguage.GetFileType();
            RoutedUICommand routedUICommand;
            if (_commandMap.TryGetValue(e.Id, out routedUICommand))
            {
                // forward to syntax editor
                e.Enabled = routedUICommand.CanExecute(null, SyntaxEditor);

                // disable text items in read-only documents
                if (e.Enabled && e.Id.StartsWith("TextEditor"))
                {
                    // In read-only documents only the outlining commands stay enabled, since they
                    // expand and collapse regions without editing text.
                    if (SyntaxEditor.IsDocumentReadOnly)
                    {
                        if (!e.Id.Contains("Outlining"))
                        {
                            e.Enabled = false;
                        }
                    }
                    else
                    {
                        // In editable documents, outlining is offered only for RAPID and
                        // configuration files.
                        if (e.Id.Contains("Outlining") && fileType != ProjectFileTypes.Rapid && fileType != ProjectFileTypes.RapidConfigFile)
                        {
                            e.Enabled = false;
                        }
                    }
                }
            }

            // None of these IDs are in _commandMap, so this switch sets their state outright. The
            // save and close captions switch to module or configuration-file wording for those
            // file types and keep the incoming caption otherwise.
            switch (e.Id)
            {
                case "EditFind":
                case "EditReplace":
                    e.Enabled = true;
                    break;

                case "HelpHelp":
                case "TextEditorOptions":
                    e.Enabled = true;
                    break;

                case "FileSave":
                    e.Caption = fileType == ProjectFileTypes.RapidConfigFile ? Resource.SaveConfigurationFileCaption : (fileType == ProjectFileTypes.Rapid ? Resource.SaveModuleFileCaption : e.Caption);
                    // Save is offered only while the document has unsaved changes.
                    e.Enabled = SyntaxEditor.Document.IsModified;
                    break;

                case "FileSaveAs":
                    e.Caption = fileType == ProjectFileTypes.RapidConfigFile ? Resource.SaveConfigurationFileAsCaption : (fileType == ProjectFileTypes.Rapid ? Resource.SaveModuleFileAsCaption : e.Caption);
                    e.Enabled = true;
                    break;

                case "FileClose":
                    e.Caption = fileType == ProjectFileTypes.RapidConfigFile ? Resource.CloseConfigurationFileCaption : (fileType == ProjectFileTypes.Rapid ? Resource.CloseModuleFileCaption : e.Caption);
                    e.Enabled = true;
                    break;
                case "TextEditorSaveSnippet":
                    // Saving a snippet needs a non-empty selection.
                    e.Enabled = !SyntaxEditor.ActiveView.Selection.IsZeroLength;
                    break;

                case "TextEditorCompareWithFile":
                    e.Enabled = true;
                    break;
                case "TextEditorNavigateBackward":
                    e.Enabled = TextEditorNavigator.CanNavigateBackward;
                    break;
                case "TextEditorNavigateForward":
                    e.Enabled = TextEditorNavigator.CanNavigateForward;
                    break;
            }
        }

        /// <summary>
        /// Mapped IDs run synchronously as routed commands on the editor. All other IDs go to the
        /// async ExecuteCommand, whose task is handed back through CompletionTask.
        /// </summary>
        void TextEditorWindow_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            RoutedUICommand routedUICommand;
            if (_commandMap.TryGetValue(e.Id, out routedUICommand))
            {
                // forward to syntax editor
                routedUICommand.Execute(null, SyntaxEditor);
            }
            else
            {
                e.CompletionTask = ExecuteCommand (e.Id, e.Reason);
            }
        }

        /// <summary>
        /// Carries out the unmapped command IDs; an unknown ID does nothing.
        /// </summary>
        protected async System.Threading.Tasks.Task ExecuteCommand (string id, ExecuteCommandReason reason)
        {
            switch (id)
            {
                case "EditFind":
                    RapidSearchControl.ShowWindow(RapidSearchControl.Tabs.Find, SyntaxEditor);
                    break;

                case "EditReplace":
                    RapidSearchControl.ShowWindow(RapidSearchControl.Tabs.Replace, SyntaxEditor);
                    break;
                    
                case "HelpHelp":
                    // Language context help is shown only when the command came from a button
                    // while the RAPID tab is active; every other case opens general help.
                    if (reason == ExecuteCommandReason.Button && UIEnvironment.ActiveRibbonTab.Id == "RAPID")
                    {
                        _textEditorLanguage.OnShowContextHelp ();
                    }
                    else
                    {
                        HelpServices.ShowHelp (null);
                    }
                    break;

                case "TextEditorOptions":
                    UIEnvironment.ApplicationMenu.LaunchOptionsPage("TextEditor");
                    break;

                case "FileSave":
                    await Save ();
                    break;

                case "FileSaveAs":
                    await SaveAs();
                    break;

                case "FileClose":
                    this.Close();
                    break;
                case "TextEditorSaveSnippet":
                {
                    CodeSnippetManager.SaveSnippet (SyntaxEditor.ActiveView.SelectedText, _textEditorLanguage.GetLanguageName ());
                    break;
                }
                // Opens a diff window with empty text on one side and the current editor text on
                // the other, captioned with the document ID. RAPID files get RAPID diff
                // highlighting and all other types plain text. The wait cursor covers creating the
                // window.
                case "TextEditorCompareWithFile":
                {
                        string documentId = SyntaxEditor.Document.GetDocumentId();
                        string modifiedText = SyntaxEditor.Document.CurrentSnapshot.Text;
                        string captionModified = string.Format(Resource.CompareEditorVersion, documentId);

                        Cursor.Current = Cursors.WaitCursor;
                        var diffDialog = new DiffFileWindow("", captionModified, "", modifiedText, _textEditorLanguage.GetFileType() == ProjectFileTypes.Rapid ? DiffTextType.RAPID : DiffTextType.PlainText);
                        diffDialog.SetCategoryToCompare();
                        UIEnvironment.Windows.Add(diffDialog);
                        Cursor.Current = Cursors.Default;
                        break;
                    }
                case "TextEditorNavigateBackward":
                    {
                        TextEditorNavigator.NavigateBackward();
                        break;
                    }
                case "TextEditorNavigateForward":
                    {
                        TextEditorNavigator.NavigateForward();
                        break;
                    }

                default:
                    break;
            }

        }

        /// <summary>
        /// Asks for a file name and, on OK, writes the document there and records the new path as
        /// the document's file and disk snapshot. It returns the dialog result so callers can
        /// detect a cancel. The suggested name is the current file name without its extension, or
        /// the document ID when there is no file name; "Main.mod" suggests "Main".
        /// </summary>
        internal async System.Threading.Tasks.Task<DialogResult> SaveAs ()
        {
            var fileName = !string.IsNullOrEmpty (SyntaxEditor.Document.FileName) ? SyntaxEditor.Document.FileName : SyntaxEditor.Document.GetDocumentId ();

            var defaultExtension = await _textEditorLanguage.GetDefaultExtension ();

            string defaultExt = defaultExtension;

            ShellSaveFileDialog sfd = new ShellSaveFileDialog();
            sfd.SetFilter(_textEditorLanguage.GetFileDialogFilter(defaultExt));
            sfd.DefaultExt = defaultExt;
            sfd.DefaultFileName = Path.GetFileNameWithoutExtension(fileName);

            DialogResult result = sfd.ShowDialog(UIEnvironment.MainWindow);
            if (result == DialogResult.OK)
            {
                // Undo history is cleared before writing, so undo cannot step back past the save.
                SyntaxEditor.Document.UndoHistory.Clear();

                SyntaxEditor.Document.SaveFile(sfd.FileName, _textEditorLanguage.GetEncoding(), LineTerminator.CarriageReturnNewline);
                // Resetting the flag raises IsModifiedChanged when it was set, which strips the
                // asterisk from the caption.
                SyntaxEditor.Document.IsModified = false;

                SyntaxEditor.Document.FileName = sfd.FileName;
                SyntaxEditor.Document.SetDiskSnapshotToCurrent();

                // After saving, the RAPID ribbon tab is brought forward and backstage is hidden.
                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
                UIEnvironment.BackstageVisible = false;

                // Each saved path is registered in FileManager.Files once. An entry whose
                // FolderPath matches the path, ignoring case, is reused; otherwise a new
                // ControllerBackupFile built with the document's task context is added.
                var backupFile = FileManager.Files.FirstOrDefault(f => string.Equals(f.FolderPath, sfd.FileName, StringComparison.OrdinalIgnoreCase));
                if (backupFile == null)
                {
                    backupFile = new ControllerBackupFile(sfd.FileName, SyntaxEditor.Document.RapidTaskContext());
                    FileManager.Files.Add(backupFile);
                }
            }
            return result;
        }

        /// <summary>
        /// Falls back to SaveAs when there is no file name or the file on disk is read-only, and
        /// ignores SaveAs's result. Otherwise it overwrites the file in place, updates the disk
        /// snapshot and notifies the language.
        /// </summary>
        internal async System.Threading.Tasks.Task Save ()
        {
            if (string.IsNullOrEmpty (SyntaxEditor.Document.FileName))
            {
                await SaveAs ();
            }
            else
            {
                FileInfo fi = new FileInfo(SyntaxEditor.Document.FileName);
                // Only the ReadOnly attribute bit decides between overwriting and SaveAs.
                bool isReadOnly = (fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

                if (isReadOnly)
                {
                    await SaveAs ();
                }
                else
                {
                    SyntaxEditor.Document.UndoHistory.Clear();
                    SyntaxEditor.Document.SaveFile(SyntaxEditor.Document.FileName, _textEditorLanguage.GetEncoding (), LineTerminator.CarriageReturnNewline);
                    SyntaxEditor.Document.SetDiskSnapshotToCurrent();
                    _textEditorLanguage.DocumentSaved();
                }
            }
        }

        /// <summary>
        /// Walks the tokens of the current snapshot from the document start and passes each reader
        /// position, together with one shared AutoFormat change, to the callback. All the collected
        /// edits are then applied at once. The callback reads the unchanged snapshot while edits
        /// only accumulate in the change, so every token offset it sees is an original offset.
        /// </summary>
        internal void ProcessTokens(Action<ITextSnapshotReader, ITextChange> callback)
        {
            TextChangeOptions options = new TextChangeOptions();
            options.OffsetDelta = TextChangeOffsetDelta.SequentialOnly;
            options.RetainSelection = true;
            ITextChange change = SyntaxEditor.Document.CreateTextChange(TextChangeTypes.AutoFormat, options);

            TextSnapshotRange documentRange = SyntaxEditor.Document.CurrentSnapshot.SnapshotRange;
            ITextSnapshotReader reader = SyntaxEditor.Document.CurrentSnapshot.GetReader(documentRange.StartOffset);

            // Stops when the reader has no token or reaches the document's end offset; the change
            // is applied even if the callback added nothing.
            while (reader.Token != null && reader.Offset < documentRange.EndOffset)
            {
                callback.Invoke (reader, change);
                reader.GoToNextToken();
            }

            change.Apply();
        }

        /// <summary>
        /// Options are global, so every open editor reapplies them when they change.
        /// </summary>
        static void Options_Changed(object sender, EventArgs e)
        {
            foreach (TextEditorWindow window in UIEnvironment.Windows.OfType<TextEditorWindow>())
            {
                window.ApplyOptions();
            }
        }

        /// <summary>
        /// Copies the window list before closing; a window that cancels its close stays open, and
        /// the loop carries on with the rest.
        /// </summary>
        static void CloseAllEditors()
        {
            foreach (TextEditorWindow window in UIEnvironment.Windows.OfType<TextEditorWindow>().ToArray())
            {
                window.Close();
            }
        }

        /// <summary>
        /// Returns false without searching when the text is null or empty, leaving the previous
        /// options stored. Otherwise it stores the options for F3 repeats and reports whether
        /// FindNext found any match.
        /// </summary>
        internal bool FindText(ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions options)
        {
            if (options.FindText == null || options.FindText == "")
            {
                return false;
            }

            _findOptions = options;
            ISearchResultSet results = SyntaxEditor.ActiveView.Searcher.FindNext(_findOptions);

            if (results.Results.Any())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Stores the options in the same way as FindText and returns focus to the editor after a
        /// successful replacement.
        /// </summary>
        internal void ReplaceText(ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions options)
        {
            _findOptions = options;
            ISearchResultSet results = SyntaxEditor.ActiveView.Searcher.ReplaceNext(_findOptions);

            if (results.Results.Any())
                SyntaxEditor.Focus();
        }


        /// <summary>
        /// F3 repeats the last search downward and Shift+F3 upward; both need an earlier FindText
        /// or ReplaceText call.
        /// </summary>
        void SyntaxEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) && e.Key == Key.F3)
            {
                if (_findOptions != null)
                {
                    this.SearchText(true);
                }
            }
            else if (e.Key == Key.F3)
            {
                if (_findOptions != null)
                {
                    this.SearchText(false);
                }
            }
        }

        /// <summary>
        /// Works on a clone so that setting SearchUp here leaves the stored options, and their
        /// direction, unchanged.
        /// </summary>
        private void SearchText(bool searchUp)
        {
            var findOptions = (ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation.EditorSearchOptions)_findOptions.Clone();
            findOptions.SearchUp = searchUp;
            SyntaxEditor.ActiveView.Searcher.FindNext(findOptions);
        }

        /// <summary>
        /// Tab goes to the language's statement completion only when no completion list is open, so
        /// an open list still takes Tab. If AutoCompleteStatement returns false, the key is left
        /// unhandled for the editor.
        /// </summary>
        protected virtual void SyntaxEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.IIntelliPromptSession session = SyntaxEditor.IntelliPrompt.Sessions[ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.IntelliPromptSessionTypes.Completion];
                if (session == null || !session.IsOpen)
                {
                    e.Handled = _textEditorLanguage.AutoCompleteStatement();
                }
            }
        }

        void SyntaxEditor_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _textEditorLanguage.OnMouseDoubleClick (e);
        }

        // IWpfPrintableWindow
        public FixedDocument GetPrintDocument(double width, double height)
        {
            return SyntaxEditor.PrintSettings.CreateFixedDocument(SyntaxEditor);
        }

        public double ZoomLevel
        {
            get { return SyntaxEditor.ZoomLevel; }
            set { SyntaxEditor.ZoomLevel = value; }
        }

        /// <summary>
        /// Inserts the specified palette item at the current caret location.
        /// </summary>
        internal void InsertPaletteItem (RapidRules rules, RapidRulesPaletteItem paletteItem)
        {
            // The rules build the instruction text for the caret offset in the document's task
            // context.
            IEditorDocument doc = SyntaxEditor.Document;
            IEditorView view = SyntaxEditor.ActiveView;
            RapidTaskContext taskContext = doc.RapidTaskContext ();

            // Get palette item text
            TextSnapshotOffset caretPosition = new TextSnapshotOffset (doc.CurrentSnapshot, SyntaxEditor.Caret.Offset);

            string insertText = rules.GetInstructionText (paletteItem.Name, taskContext, caretPosition);
            if (!string.IsNullOrEmpty (insertText))
            {       
                var languageIndent = doc.Language.GetIndentProvider();
                // If the caret sits in the leading whitespace before code or on its first character,
                // a trailing newline pushes the existing code onto its own line after the inserted
                // statement.
                if (caretPosition.Offset <= caretPosition.Line.FirstNonWhitespaceCharacterOffset && !caretPosition.Line.IsLineEnd(caretPosition.Offset))
                {
                    insertText += "\n";
                }
                else if (caretPosition.Line.IsLineEnd(caretPosition.Offset))
                {
                    // At a line end, the statement goes on a fresh line: a newline is typed, then
                    // as many spaces as the indent provider gives for the new caret position. For
                    // example, an indent amount of 4 types four spaces.
                    view.ExecuteEditAction(new TypingAction("\n", false));

                    int indentAmount = languageIndent.GetIndentAmount(new TextSnapshotOffset (doc.CurrentSnapshot, SyntaxEditor.Caret.Offset), doc.TabSize);

                    view.ExecuteEditAction(new TypingAction(new string(' ', indentAmount), false));
                }

                // Offset where insertText begins, taken after any newline and indent, so the
                // placeholder offsets below are relative to it.
                int executeOffset = SyntaxEditor.Caret.Offset;

                view.ExecuteEditAction(new TypingAction(insertText + ";", false));

                // Selects the first "<ID>" placeholder, or the first "<ARG>" if there is none, so
                // typing replaces it. For example, "MoveJ <ID>" inserted at offset 50 has "<ID>"
                // at index 6, which selects offsets 56 to 60.
                int tagLength = "<ID>".Length;
                int startTagIndex = insertText.IndexOf("<ID>");
                if (startTagIndex < 0)
                {
                    startTagIndex = insertText.IndexOf("<ARG>");
                    tagLength = "<ARG>".Length;
                }

                if (startTagIndex >= 0)
                {
                    view.Selection.StartOffset = executeOffset + startTagIndex;
                    view.Selection.EndOffset = executeOffset + (startTagIndex + tagLength);
                }
            }
            else
            {
                // When the rules give no text, the item name is typed as-is, except Comment, which
                // types "!", and no semicolon or placeholder selection follows.
                insertText = paletteItem.Name;
                if (paletteItem.Name == "Comment")
                {
                    insertText = "!";
                }
                view.ExecuteEditAction(new TypingAction(insertText, false));

                return;
            }
        }

    }
}
