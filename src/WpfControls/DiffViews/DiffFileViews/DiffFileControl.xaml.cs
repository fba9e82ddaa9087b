/*
 * Shows two texts side by side in read-only editors, with line and character differences
 * highlighted, scrolling kept in step, and difference marks drawn over each vertical scrollbar.
 * Dependency properties drive the work. Changing RunDiffProp reads both sides, from files or from
 * LeftText/RightText. It then runs the line compare with the whitespace and case options, applies
 * any enabled comment, persistent-declaration and back-info filters to the stored span list, and
 * rebuilds the view. BuildUI turns that span list into aligned rows and records the changed rows
 * that next/previous navigation walks. The shared state is the working texts, the span list and
 * the comparer whose line lists BuildUI reads, so a build must follow the diff that produced the
 * spans.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid.Compare;
using RobotStudio.Services.Rapid.Compare.EncodingHelpers;
using RobotStudio.Services.Rapid.Compare.Filters;
using RobotStudio.Services.Rapid.Compare.Filters.BaseClasses;
using RobotStudio.Services.Rapid.Compare.Filters.FilterHelpers;
using RobotStudio.Services.Rapid.Compare.TextComparer;
using RobotStudio.Services.Rapid.DifferenceEngine;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using RobotStudio.UI.Rapid.DiffViewModels.GUISupport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace RobotStudio.UI.Rapid.WpfControls.DiffViews.DiffFileViews
{
    /// <summary>
    /// Interaction logic for DiffFileControl.xaml
    /// </summary>
    public partial class DiffFileControl : UserControl
    {
        /// <summary>
        /// Working copies of the two texts that the comparer and the filters read. ReadTexts fills
        /// them from the files or, as fallback, from LeftText/RightText, and turns null into "".
        /// </summary>
        private string _leftText;
        private string _rightText;
        /// <summary>
        /// Rows of the built view that hold a difference. BuildUI adds them in increasing row
        /// order, and NextDiffMethod and PreviousDiffMethod rely on that order to find blocks of
        /// consecutive rows.
        /// </summary>
        private readonly List<int> _diffLines = new List<int>();

        /// <summary>
        /// Scrollbar marks shared by reference with every DiffScrollBarAdorner. That is why the
        /// list is readonly and cleared in place: a new list would leave the adorners drawing the
        /// old one.
        /// </summary>
        private readonly List<AdornerDiffInfo> _adornerDiffInfo = new List<AdornerDiffInfo>();
        /// <summary>
        /// Upper bound that SetProgressBar clamps to. RunDiff sets it to 0.8 while the comparer
        /// reports progress and to 1 afterwards, so the comparer cannot fill the bar before the
        /// filter and build steps.
        /// </summary>
        private double _maxProgressValue;

        /// <summary>
        /// Current diff result, as line spans with character spans inside. RunDiff replaces it, and
        /// each filter replaces it again with its reworked copy; BuildUI reads only this field.
        /// </summary>
        private List<DiffResultSpanLinesAndChar> _diffResultSpanLinesAndCharacters = new List<DiffResultSpanLinesAndChar>();
        /// <summary>
        /// One adorner per editor scrollbar, kept so BuildUI can invalidate them after the marks
        /// change.
        /// </summary>
        private readonly List<UIElement> _adorners = new List<UIElement>();

        /// <summary>
        /// BuildUI reads lines from this comparer's LeftList and RightList by the indices in the
        /// spans, so it must be the comparer that produced the current result. RunDiff swaps in a
        /// new one before each full compare.
        /// </summary>
        private TextDiff _textComparer = new TextDiff();

        public static readonly DependencyProperty LeftPathProperty = DependencyProperty.Register("LeftPath", typeof(string), typeof(DiffFileControl), new PropertyMetadata());
        public static readonly DependencyProperty RightPathProperty = DependencyProperty.Register("RightPath", typeof(string), typeof(DiffFileControl), new PropertyMetadata());

        public static readonly DependencyProperty LeftTextProperty = DependencyProperty.Register("LeftText", typeof(string), typeof(DiffFileControl), new PropertyMetadata());
        public static readonly DependencyProperty RightTextProperty = DependencyProperty.Register("RightText", typeof(string), typeof(DiffFileControl), new PropertyMetadata());

        public static readonly DependencyProperty LeftPathIsReadOnlyProperty = DependencyProperty.Register("LeftPathIsReadOnly", typeof(bool), typeof(DiffFileControl), new PropertyMetadata());
        public static readonly DependencyProperty RightPathIsReadOnlyProperty = DependencyProperty.Register("RightPathIsReadOnly", typeof(bool), typeof(DiffFileControl), new PropertyMetadata());
        public static readonly DependencyProperty IgnoreCommentsProperty = DependencyProperty.Register("IgnoreComments", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, IgnoreCommentsChanged));
        public static readonly DependencyProperty IgnorePersVariablesProperty = DependencyProperty.Register("IgnorePersVariables", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, IgnorePersVariablesChanged));
        public static readonly DependencyProperty IgnoreWhiteSpaceProperty = DependencyProperty.Register("IgnoreWhiteSpace", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, IgnoreWhiteSpaceChanged));
        public static readonly DependencyProperty IgnoreBackInfoProperty = DependencyProperty.Register("IgnoreBackInfo", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, IgnoreBackInfoChanged));
        public static readonly DependencyProperty IgnoreCaseProperty = DependencyProperty.Register("IgnoreCase", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, IgnoreCaseChanged));
        public static readonly DependencyProperty ShowOnlyDifferencesProperty = DependencyProperty.Register("ShowOnlyDifferences", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, ShowOnlyDifferencesChanged));
        /// <summary>
        /// The change callback fires only when the value changes. A caller must therefore flip the
        /// flag, false to true or back, to start another read and diff; setting true twice runs it
        /// once.
        /// </summary>
        public static readonly DependencyProperty RunDiffProperty = DependencyProperty.Register("RunDiffProp", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, RunDiffChanged));
        public static readonly DependencyProperty LangLeftProperty = DependencyProperty.Register("LangLeftProp", typeof(SyntaxLanguage), typeof(DiffFileControl), new PropertyMetadata(LanguageLeftPropertyChanged));
        public static readonly DependencyProperty LangRightProperty = DependencyProperty.Register("LangRightProp", typeof(SyntaxLanguage), typeof(DiffFileControl), new PropertyMetadata(LanguageRightPropertyChanged));
        /// <summary>
        /// NextDiff and PreviousDiff act as triggers: each change of value, in either direction,
        /// moves the selection one block.
        /// </summary>
        public static readonly DependencyProperty NextDiffProperty = DependencyProperty.Register("NextDiff", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, NextDiffChanged));
        public static readonly DependencyProperty PreviousDiffProperty = DependencyProperty.Register("PreviousDiff", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, PreviousDiffChanged));
        public static readonly DependencyProperty EnableRapidSpecificsProperty = DependencyProperty.Register("EnableRapidSpecifics", typeof(bool), typeof(DiffFileControl), new PropertyMetadata(false, EnableRapidSpecificsChanged));

        #region CLR Properties
        public bool NextDiff
        {
            get => (bool)GetValue(NextDiffProperty);
            set => SetValue(NextDiffProperty, value);
        }

        public bool PreviousDiff
        {
            get => (bool)GetValue(PreviousDiffProperty);
            set => SetValue(PreviousDiffProperty, value);
        }

        public string LeftPath
        {
            get => (string)GetValue(LeftPathProperty);
            set => SetValue(LeftPathProperty, value);
        }

        public string RightPath
        {
            get => (string)GetValue(RightPathProperty);
            set => SetValue(RightPathProperty, value);
        }

        public bool LeftPathIsReadOnly
        {
            get => (bool)GetValue(LeftPathIsReadOnlyProperty);
            set => SetValue(LeftPathIsReadOnlyProperty, value);
        }

        public bool RightPathIsReadOnly
        {
            get => (bool)GetValue(RightPathIsReadOnlyProperty);
            set => SetValue(RightPathIsReadOnlyProperty, value);
        }

        public bool IgnoreComments
        {
            get => (bool)GetValue(IgnoreCommentsProperty);
            set => SetValue(IgnoreCommentsProperty, value);
        }

        public bool IgnorePersVariables
        {
            get => (bool)GetValue(IgnorePersVariablesProperty);
            set => SetValue(IgnorePersVariablesProperty, value);
        }

        public bool IgnoreWhiteSpace
        {
            get => (bool)GetValue(IgnoreWhiteSpaceProperty);
            set => SetValue(IgnoreWhiteSpaceProperty, value);
        }

        public bool IgnoreBackInfo
        {
            get => (bool)GetValue(IgnoreBackInfoProperty);
            set => SetValue(IgnoreBackInfoProperty, value);
        }

        public bool IgnoreCase
        {
            get => (bool)GetValue(IgnoreCaseProperty);
            set => SetValue(IgnoreCaseProperty, value);
        }

        public bool ShowOnlyDifferences
        {
            get => (bool)GetValue(ShowOnlyDifferencesProperty);
            set => SetValue(ShowOnlyDifferencesProperty, value);
        }

        public string LeftText
        {
            get => (string)GetValue(LeftTextProperty);
            set => SetValue(LeftTextProperty, value);
        }

        public string RightText
        {
            get => (string)GetValue(RightTextProperty);
            set => SetValue(RightTextProperty, value);
        }

        public bool RunDiffProp
        {
            get => (bool)GetValue(RunDiffProperty);
            set => SetValue(RunDiffProperty, value);
        }

        public SyntaxLanguage LangLeftProp
        {
            get => (SyntaxLanguage)GetValue(LangLeftProperty);
            set => SetValue(LangLeftProperty, value);
        }

        public SyntaxLanguage LangRightProp
        {
            get => (SyntaxLanguage)GetValue(LangRightProperty);
            set => SetValue(LangRightProperty, value);
        }

        public bool EnableRapidSpecifics
        {
            get => (bool)GetValue(EnableRapidSpecificsProperty);
            set => SetValue(EnableRapidSpecificsProperty, value);
        }
        #endregion

        /// <summary>
        /// Init uses the editors created by InitializeComponent, so this order is required.
        /// </summary>
        public DiffFileControl()
        {
            InitializeComponent();
            Init();
        }

        private static async void IgnoreCommentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).RunIgnoreCommentsAndBuildUI();
        }

        private static async void IgnorePersVariablesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).RunIgnorePersVariablesAndBuildUI();
        }

        /// <summary>
        /// Whitespace and case are parameters of the comparer itself, so any change to them reruns
        /// the full compare and then the enabled filters.
        /// </summary>
        private static async void IgnoreWhiteSpaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).RunDiffWithOptions();
        }

        private static async void IgnoreBackInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).RunIgnoreBackInfoAndBuildUI();
        }

        /// <summary>
        /// Toggling ShowOnlyDifferences only rebuilds the view from the stored result; it does not
        /// run the diff again.
        /// </summary>
        private static void ShowOnlyDifferencesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiffFileControl)d).ShowOnlyDifferencesMethod();
        }

        private void ShowOnlyDifferencesMethod()
        {
            BuildUI(ShowOnlyDifferences);
        }

        private static async void IgnoreCaseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).RunDiffWithOptions();
        }

        private static void NextDiffChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiffFileControl)d).NextDiffMethod();
        }

        private static void PreviousDiffChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiffFileControl)d).PreviousDiffMethod();
        }

        /// <summary>
        /// Rereads both sides before diffing, so changed files or texts are picked up.
        /// </summary>
        private static async void RunDiffChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            await ((DiffFileControl)d).ReadTextAndRunDiff();
        }

        private static void LanguageLeftPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiffFileControl)d).LanguageLeftPropertyChanged();
        }

        private static void LanguageRightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiffFileControl)d).LanguageRightPropertyChanged();
        }

        private static void EnableRapidSpecificsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Hides the editor margins, sets a monospaced font, and makes both documents read-only. It
        /// also stores the highlight data objects that BuildUI later fills; BuildUI returns early
        /// if they are missing.
        /// </summary>
        private void Init()
        {
            // Hide all the marks and margins we do not need
            _leftEditor.AreLineModificationMarksVisible = false;
            _rightEditor.AreLineModificationMarksVisible = false;
            _leftEditor.IsLineNumberMarginVisible = false;
            _leftEditor.IsIndicatorMarginVisible = false;
            _leftEditor.IsOutliningMarginVisible = false;
            _leftEditor.IsSelectionMarginVisible = false;
            _rightEditor.IsLineNumberMarginVisible = false;
            _rightEditor.IsIndicatorMarginVisible = false;
            _rightEditor.IsOutliningMarginVisible = false;
            _rightEditor.IsSelectionMarginVisible = false;

            _leftEditor.CanSplitHorizontally = false;
            _rightEditor.CanSplitHorizontally = false;
            // Both views report layout to one handler, which copies the scroll position and zoom
            // of the view that moved onto the other.
            _leftEditor.ActiveView.TextAreaLayout += ActiveView_TextAreaLayout;
            _rightEditor.ActiveView.TextAreaLayout += ActiveView_TextAreaLayout;
            ///// Make the text mono-spaced
            _leftEditor.FontFamily = new FontFamily("Consolas");
            _rightEditor.FontFamily = new FontFamily("Consolas");
            _leftEditor.FontSize = 13;
            _rightEditor.FontSize = 13;

            // Create the line hightlight data objects
            _leftEditor.Document.Properties["LineHighlightData"] = new LineBackgroundAdornmentManager.LineHighlightData();
            _leftEditor.Document.Properties["CharacterHighlightData"] = new CharacterBackgroundAdornmentManager.CharacterHighlightData();
            _rightEditor.Document.Properties["LineHighlightData"] = new LineBackgroundAdornmentManager.LineHighlightData();
            _rightEditor.Document.Properties["CharacterHighlightData"] = new CharacterBackgroundAdornmentManager.CharacterHighlightData();

            _leftEditor.Document.IsModified = false;
            _rightEditor.Document.IsModified = false;

            _leftEditor.Document.IsReadOnly = true;
            _rightEditor.Document.IsReadOnly = true;

            _leftEditor.Background = SystemColors.WindowBrush;
            _rightEditor.Background = SystemColors.WindowBrush;

            _leftEditor.ActiveView.Scroller.ScrollToDocumentStart();
            _rightEditor.ActiveView.Scroller.ScrollToDocumentStart();
        }

        /// <summary>
        /// The scrollbar exists only once the view's visual element is loaded, so attaching the
        /// adorner waits for Loaded.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _leftEditor.ActiveView.VisualElement.Loaded += new RoutedEventHandler(VisualElement_Loaded);
            _rightEditor.ActiveView.VisualElement.Loaded += new RoutedEventHandler(VisualElement_Loaded);
        }

        void VisualElement_Loaded(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).UpdateLayout();
            ScrollBar scrollBar = ((FrameworkElement)sender).FindVisualChild<ScrollBar>(s => s.Orientation == Orientation.Vertical);

            Track track = scrollBar.FindVisualChild<Track>();
            Thumb thumb = scrollBar.FindVisualChild<Thumb>();

            AdornerLayer myAdornerLayer = AdornerLayer.GetAdornerLayer(track);

            // The adorner gets the shared list itself, not a copy. It also gets the thumb, so it
            // can leave room for the thumb's height when mapping marks onto the track.
            DiffScrollBarAdorner diffAdorner = new DiffScrollBarAdorner(track, _adornerDiffInfo, thumb);
            _adorners.Add(diffAdorner);
            myAdornerLayer.Add(diffAdorner);
        }

        /// <summary>
        /// Entry point for RunDiffProp. Any exception from reading or diffing is logged rather than
        /// thrown out of the async callback.
        /// </summary>
        internal async Task ReadTextAndRunDiff()
        {
            try
            {
                if (ReadTexts())
                    await RunDiffWithOptions();
            }
            catch (Exception e)
            {
                ApplicationLogger.LogException(e);
            }
        }

        /// <summary>
        /// Registers the line and character background adornment providers before assigning the
        /// language, so the stored highlights are drawn under the new language.
        /// </summary>
        internal void LanguageLeftPropertyChanged()
        {
            LangLeftProp.RegisterService(new AdornmentManagerProvider<LineBackgroundAdornmentManager>(typeof(LineBackgroundAdornmentManager)));
            LangLeftProp.RegisterService(new AdornmentManagerProvider<CharacterBackgroundAdornmentManager>(typeof(CharacterBackgroundAdornmentManager)));
            _leftEditor.Document.Language = LangLeftProp;
        }

        internal void LanguageRightPropertyChanged()
        {
            LangRightProp.RegisterService(new AdornmentManagerProvider<LineBackgroundAdornmentManager>(typeof(LineBackgroundAdornmentManager)));
            LangRightProp.RegisterService(new AdornmentManagerProvider<CharacterBackgroundAdornmentManager>(typeof(CharacterBackgroundAdornmentManager)));
            _rightEditor.Document.Language = LangRightProp;
        }

        /// <summary>
        /// Returns false, leaving the working texts unchanged, when neither path is set, and false
        /// when a file read fails; a side read before that failure keeps its new text. Returns true
        /// even when both texts end up empty, which RunDiffWithOptions then treats as nothing to
        /// compare.
        /// </summary>
        private bool ReadTexts()
        {
            if (string.IsNullOrEmpty(LeftPath) && string.IsNullOrEmpty(RightPath))
                return false;
            if (LeftPath == "" && RightPath == "")
                return false;

            // Read the text from the file and store it in _leftText
            if (!string.IsNullOrEmpty(LeftPath) && !LeftPathIsReadOnly && File.Exists(LeftPath))
            {
                RegisterLanguage(LeftPath, _leftEditor);
                try
                {
                    // The encoding is chosen from the file name, not detected from the content.
                    _leftText = File.ReadAllText(LeftPath, EncodingHelper.GetEncodingFromFileName(LeftPath));
                }
                catch (Exception ex)
                {
                    LogReadTextException(LeftPath, ex);
                    return false;
                }
            }
            else if (!File.Exists(LeftPath) || LeftPathIsReadOnly)
            {
                _leftText = LeftText;
            }

            // Read the text from the file and store it in _rightText
            if (!string.IsNullOrEmpty(RightPath) && !RightPathIsReadOnly && File.Exists(RightPath))
            {
                RegisterLanguage(RightPath, _rightEditor);
                try
                {
                    _rightText = File.ReadAllText(RightPath, EncodingHelper.GetEncodingFromFileName(RightPath));
                }
                catch (Exception ex)
                {
                    LogReadTextException(RightPath, ex);
                    return false;
                }
            }
            else if (!File.Exists(RightPath) || RightPathIsReadOnly)
            {
                _rightText = RightText;
            }

            // Null becomes "" so the later comparisons and the comparer receive strings.
            if (_leftText == null)
                _leftText = "";
            if (_rightText == null)
                _rightText = "";
            return true;
        }

        private void LogReadTextException(string path, Exception ex)
        {
            DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage("Cannot access file: " + path, ex.Message, string.Empty, LogMessageSeverity.Error, string.Empty));
        }

        /// <summary>
        /// Picks the language from the path's file type, registers the highlight adornment
        /// providers and the custom line number margin on it, then assigns it to the editor.
        /// </summary>
        private void RegisterLanguage(string path, SyntaxEditor editor)
        {
            //Reset the editor before changing the language to prevent Assert from failing
            editor.Document.ParseData = null;
            editor.Document.SetText("");

            SyntaxLanguage language = SyntaxLanguageFileTypeHelper.GetSyntaxLanguageFromFileType(path);
            language.RegisterService(new AdornmentManagerProvider<LineBackgroundAdornmentManager>(typeof(LineBackgroundAdornmentManager)));
            language.RegisterService(new AdornmentManagerProvider<CharacterBackgroundAdornmentManager>(typeof(CharacterBackgroundAdornmentManager)));
            language.RegisterService<IEditorViewMarginFactory>(new CustomLineNumberMarginFactory());
            editor.Document.Language = language;

            // Post needs a SynchronizationContext on the calling thread, so this must run on the
            // UI thread. EnableRapidSpecifics becomes true when each side either uses the "RAPID"
            // language key or has a null path. For example, RAPID on the left with a null
            // RightPath gives true.
            SynchronizationContext.Current.Post(_ =>
            {
                EnableRapidSpecifics = (_leftEditor.Document.Language.Key == "RAPID" || LeftPath == null) &&
                                        (_rightEditor.Document.Language.Key == "RAPID" || RightPath == null);
            }, null); // We need to do a dispatcher, since changing the language will revert this value
        }

        private string GetFileExtension(string path)
        {
            return Path.GetExtension(path);
        }

        /// <summary>
        /// Turning the filter on reworks the stored result without a new compare. Turning it off
        /// reruns the diff, because the filter has already replaced the unfiltered result.
        /// </summary>
        private async Task RunIgnoreBackInfoAndBuildUI()
        {
            if (IgnoreBackInfo)
            {
                RunIgnoreBackInfo();
                BuildUIWithOptions();
            }
            else
            {
                await RunDiffWithOptions();
            }
        }

        /// <summary>
        /// Filters stack: turning comments on applies to the result as already reworked by any
        /// other enabled filter.
        /// </summary>
        private async Task RunIgnoreCommentsAndBuildUI()
        {
            if (IgnoreComments)
            {
                RunIgnoreComments();
                BuildUIWithOptions();
            }
            else
            {
                await RunDiffWithOptions();
            }
        }

        /// <summary>
        /// The creator wraps the current result and collects the filter's reworked copy. The stored
        /// result is replaced only when the filter actually runs.
        /// </summary>
        private void RunIgnoreComments()
        {
            FileResultCreator fileResultCreator = new FileResultCreator(_diffResultSpanLinesAndCharacters);
            RapidCommentFilter commentFilter = new RapidCommentFilter(fileResultCreator);

            // The comment filter runs when either side is read-only, or when both paths pass
            // OkToApplyFilter; otherwise the result stays as it is.
            if (LeftPathIsReadOnly || RightPathIsReadOnly || OkToApplyFilter(commentFilter))
            {
                commentFilter.Filter(_leftText, _rightText);
                _diffResultSpanLinesAndCharacters = fileResultCreator.Result;
            }
        }

        /// <summary>
        /// Requires the left editor's language key to be "RAPID" and both paths to have a file
        /// ending that the given filter accepts.
        /// </summary>
        private bool OkToApplyFilter(StringFilterBase filterBase)
        {
            if (this._leftEditor.Document.Language.Key != "RAPID")
                return false;

            return filterBase.HasRightFileEnding(this.LeftPath)
                    && filterBase.HasRightFileEnding(this.RightPath);
        }

        /// <summary>
        /// True when the path ends with any of the given endings; an empty list gives false.
        /// </summary>
        private bool HasRightFileEnding(string path, List<string> fileNameEndings)
        {
            foreach (string rightEnding in fileNameEndings)
            {
                if (this.HasRightEnding(path, rightEnding))
                    return true;
            }
            return false;
        }

        private bool HasRightEnding(string path, string fileNameEnding)
        {
            // The path must be strictly longer than the ending, so a bare ".mod" does not match
            // ".mod". Only the path's suffix is lower-cased, so endings must be lower case to
            // match; for example, "A.MOD" matches ".mod".
            if (path is null || path.Length <= fileNameEnding.Length)
                return false;
            return path.Length - fileNameEnding.Length <= 0 || path.Substring(path.Length - fileNameEnding.Length).ToLower() == fileNameEnding;
        }

        private void RunIgnoreBackInfo()
        {
            FileResultCreator fileResultCreator = new FileResultCreator(_diffResultSpanLinesAndCharacters);
            BackInfoFilter backInfoFilter = new BackInfoFilter(fileResultCreator);

            // Unlike the comment and persistent-declaration filters, this one runs only when
            // neither side is read-only and both paths pass OkToApplyFilter.
            if (!LeftPathIsReadOnly && !RightPathIsReadOnly && OkToApplyFilter(backInfoFilter))
            {
                backInfoFilter.Filter(_leftText, _rightText);
                _diffResultSpanLinesAndCharacters = fileResultCreator.Result;
            }
        }

        private async Task RunIgnorePersVariablesAndBuildUI()
        {
            // With no text on either side there is nothing to filter or diff, so it returns
            // without building.
            if ((_leftText == null && _rightText == null) || (_leftText == "" && _rightText == ""))
                return;
            if (IgnorePersVariables)
            {
                RunIgnorePersVariables();
                BuildUIWithOptions();
            }
            else
            {
                await RunDiffWithOptions();
            }
        }

        private void RunIgnorePersVariables()
        {
            FileResultCreator fileResultCreator = new FileResultCreator(_diffResultSpanLinesAndCharacters);
            // Same pattern and the same apply condition as RunIgnoreComments, with the
            // persistent-declaration filter instead.
            RapidPersistantDeclarationFilter persDeclarationFilter = new RapidPersistantDeclarationFilter(fileResultCreator);

            if (LeftPathIsReadOnly || RightPathIsReadOnly || OkToApplyFilter(persDeclarationFilter))
            {
                persDeclarationFilter.Filter(_leftText, _rightText);
                _diffResultSpanLinesAndCharacters = fileResultCreator.Result;
            }
        }

        private void BuildUIWithOptions()
        {
            // The WinForms wait cursor is shown during the synchronous rebuild and reset after it.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            BuildUI(ShowOnlyDifferences);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private async Task RunDiffWithOptions()
        {
            if (!TextIsInitiated())
                return;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            try
            {
                // The comparer takes "include whitespace" and "case sensitive", the negations of
                // IgnoreWhiteSpace and IgnoreCase. The filters below then rework the result of
                // this diff, so they must run after it.
                await RunDiff(!IgnoreWhiteSpace, !IgnoreCase);
                // Filter order is persistent declarations, then comments, then back info; each
                // reads the result left by the one before.
                if (IgnorePersVariables)
                    RunIgnorePersVariables();
                // Fixed progress steps after the compare: 0.9, 0.95 and 1, each clamped by
                // _maxProgressValue.
                SetProgressBar(0.9);
                if (IgnoreComments)
                    RunIgnoreComments();
                if (IgnoreBackInfo)
                    RunIgnoreBackInfo();
                SetProgressBar(0.95);
                BuildUIWithOptions();
                SetProgressBar(1);
            }
            catch (Exception e)
            {
                ApplicationLogger.LogException(e);
            }

            // Reached also after a caught exception, so the cursor and progress bar are reset in
            // that case too.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            ProgressPane.RemoveProgressBar();
        }

        /// <summary>
        /// True when at least one side has text. An empty side with text on the other still counts,
        /// and RunDiff handles that case separately.
        /// </summary>
        private bool TextIsInitiated()
        {
            if ((this._leftText == null && this._rightText == null) || (this._leftText == "" && this._rightText == ""))
                return false;
            return true;
        }

        private async Task RunDiff(bool includeWS, bool caseSensitive)
        {
            if (!TextIsInitiated())
                return;

            if (this._leftText == null)
                this._leftText = "";
            if (this._rightText == null)
                this._rightText = "";

            // With one side empty there is nothing to align, so the full compare is skipped. Init
            // builds the line lists, and the whole non-empty side becomes one NoChange span.
            if (this._leftText == "" || this._rightText == "")
            {
                DiffListRightAndLeft diffListLeftRight = this._textComparer.Init(this._leftText, this._rightText, includeWS, caseSensitive);
                DiffList_String diffList;
                int oldLine;
                int newLine;
                // The side with text gets start index 0 and the empty side gets -1, which
                // BuildUI's NoChange case reads as no lines on that side. Example: left has 12
                // lines and right is "", giving one span of length 12 that fills the left editor
                // and leaves the right empty. With ShowOnlyDifferences set, NoChange spans are not
                // shown, so this view is blank.
                if (this._rightText == "")
                {
                    diffList = diffListLeftRight.Left;
                    newLine = -1;
                    oldLine = 0;
                }
                else
                {
                    diffList = diffListLeftRight.Right;
                    newLine = 0;
                    oldLine = -1;
                }
                DiffResultSpanLinesAndChar drsLAC = new DiffResultSpanLinesAndChar();
                drsLAC.DiffResultSpanLine = DiffResultSpan.CreateNoChange(newLine, oldLine, diffList.Count());
                this._diffResultSpanLinesAndCharacters = new List<DiffResultSpanLinesAndChar>();
                this._diffResultSpanLinesAndCharacters.Add(drsLAC);
            }
            else
            {
                // Only the full compare sets up the progress bar, which RunDiffWithOptions removes
                // at the end.
                ProgressPane.SetupProgressBar("Compare", false);
                this._textComparer = new TextDiff();
                // Caps comparer progress at 0.8, leaving 0.9 to 1 for the filter and build steps.
                this._maxProgressValue = 0.8;
                this._diffResultSpanLinesAndCharacters = await this._textComparer.RunDiffAsync(this._leftText, this._rightText, includeWS, caseSensitive, new ProgressNotification(this.SetProgressBar));
                this._maxProgressValue = 1;
            }
        }

        /// <summary>
        /// Ignores NaN and infinite values and clamps to _maxProgressValue; for example, a comparer
        /// report of 0.95 during the compare shows as 0.8. The update is posted to the application
        /// dispatcher at Background priority, so the comparer may call this from another thread.
        /// </summary>
        public void SetProgressBar(double progress)
        {
            if (double.IsNaN(progress))
                return;
            if (double.IsInfinity(progress))
                return;
            if (progress > this._maxProgressValue)
                progress = this._maxProgressValue;

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (ThreadStart)(() =>
            {
                ProgressPane.OnProgress(progress);
            }));
        }

        /// <summary>
        /// Turns the span list into rows shown side by side. A one-sided change adds its lines to
        /// one side and "" to the other, so the two documents stay row-aligned. Highlights,
        /// _diffLines and the line mappings are all keyed by row.
        /// </summary>
        private void BuildUI(bool diffsOnly)
        {
            IEditorDocument leftDocument = _leftEditor.Document;
            IEditorDocument rightDocument = _rightEditor.Document;

            // Maps each row to the line index in that side's original text, or -1 for a padding
            // row. The maps are stored as LineNumberMapping on each document at the end.
            Dictionary<int, int> leftLine2Row = new Dictionary<int, int>();
            Dictionary<int, int> rightLine2Row = new Dictionary<int, int>();

            if (!leftDocument.Properties.ContainsKey("LineHighlightData"))
                return;

            // Get the line highlight collections and clear them out
            var leftLineHighlights = ((LineBackgroundAdornmentManager.LineHighlightData)leftDocument.Properties["LineHighlightData"]).Lines;
            var rightLineHighlights = ((LineBackgroundAdornmentManager.LineHighlightData)rightDocument.Properties["LineHighlightData"]).Lines;

            // Get the line character hightlight data objects and clear them out
            var leftLineCharacterHighlights = ((CharacterBackgroundAdornmentManager.CharacterHighlightData)leftDocument.Properties["CharacterHighlightData"]).Lines;
            var rightLineCharacterHighlights = ((CharacterBackgroundAdornmentManager.CharacterHighlightData)rightDocument.Properties["CharacterHighlightData"]).Lines;

            leftLineHighlights.Clear();
            rightLineHighlights.Clear();
            leftLineCharacterHighlights.Clear();
            rightLineCharacterHighlights.Clear();

            // Build up the source for each column, and record any changed lines.

            List<string> leftLines = new List<string>();
            List<string> rightLines = new List<string>();

            this._diffLines.Clear();
            this._adornerDiffInfo.Clear();

            // row counts the displayed rows. charHighlight is a single counter shared by both
            // sides, so each character highlight gets a new key.
            int row = 0;
            int charHighlight = 0;

            foreach (var diffResultSpanLinesAndChar in this._diffResultSpanLinesAndCharacters)
            {
                DiffResultSpan drs = diffResultSpanLinesAndChar.DiffResultSpanLine;

                switch (drs.Status)
                {
                    // Lines present only on the left: the right gets blanks, the left is coloured
                    // as one-sided and the right as added. A NewStatus of NoChange means a filter
                    // judged the span equal, so it is shown without highlight, or skipped in
                    // differences-only mode.
                    case DiffResultSpanStatus.DeleteSource:
                        // Only add line indication if we display it.
                        if (!diffsOnly && diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                            this._adornerDiffInfo.Add(new AdornerDiffInfo() { Pos = leftLines.Count, Length = drs.Length, Brush = DiffColorsForeground.FileOnlyExistOneSide });

                        if (!diffsOnly || diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                        {
                            for (int i = 0; i < drs.Length; i++)
                            {
                                // Do the adds to the left
                                leftLines.Add(GetLine(this._textComparer.LeftList, drs.SourceIndex + i));
                                rightLines.Add("");

                                if (diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                                {
                                    leftLineHighlights.Add(row, DiffColorsBackground.FileOnlyExistOneSide);
                                    rightLineHighlights.Add(row, DiffColorsBackground.RowAdded);
                                    this._diffLines.Add(row);
                                }

                                leftLine2Row.Add(row, drs.SourceIndex + i);
                                rightLine2Row.Add(row, -1);
                                row++;
                            }
                        }
                        break;

                    // Unchanged lines appear only in the full view and add nothing to _diffLines.
                    // An index of -1 means the span has no lines on that side, as in RunDiff's
                    // one-side-empty result.
                    case DiffResultSpanStatus.NoChange:
                        // Only add line indication if we display it.
                        if (!diffsOnly)
                        {
                            for (int i = 0; i < drs.Length; i++)
                            {
                                // Do the adds to the left
                                if (drs.SourceIndex != -1)
                                    leftLines.Add(GetLine(this._textComparer.LeftList, drs.SourceIndex + i));
                                if (drs.DestIndex != -1)
                                    rightLines.Add(GetLine(this._textComparer.RightList, drs.DestIndex + i));


                                if (drs.SourceIndex != -1)
                                    leftLine2Row.Add(row, drs.SourceIndex + i);

                                if (drs.DestIndex != -1)
                                    rightLine2Row.Add(row, drs.DestIndex + i);

                                row++;
                            }
                        }
                        break;

                    // Mirror of DeleteSource: the lines exist only on the right, and the left is
                    // padded.
                    case DiffResultSpanStatus.DeleteDest:
                        // Only add line indication if we display it.
                        if (!diffsOnly && diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                            this._adornerDiffInfo.Add(new AdornerDiffInfo() { Pos = rightLines.Count, Length = drs.Length, Brush = DiffColorsForeground.FileOnlyExistOneSide });

                        if (!diffsOnly || diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                        {
                            // Add the rest of the text
                            for (int i = 0; i < drs.Length; i++)
                            {
                                // Do the adds to the right
                                leftLines.Add("");
                                rightLines.Add(GetLine(this._textComparer.RightList, drs.DestIndex + i));

                                if (diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                                {
                                    rightLineHighlights.Add(row, DiffColorsBackground.FileOnlyExistOneSide);
                                    leftLineHighlights.Add(row, DiffColorsBackground.RowAdded);
                                    this._diffLines.Add(row);
                                }

                                leftLine2Row.Add(row, -1);
                                rightLine2Row.Add(row, drs.DestIndex + i);
                                row++;
                            }
                        }
                        break;

                    // Lines are paired row by row and each pair is highlighted; the character
                    // spans of the pair give the changed letters.
                    case DiffResultSpanStatus.Replace:
                        // Only add line indication if we display it.

                        if (!diffsOnly && diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                            this._adornerDiffInfo.Add(new AdornerDiffInfo() { Pos = leftLines.Count, Length = drs.Length, Brush = Brushes.Red });

                        for (int i = 0; i < drs.Length; i++)
                        {
                            // The condition does not depend on i, so the whole span is skipped on
                            // the first pass.
                            if (diffsOnly && diffResultSpanLinesAndChar.NewStatus == DiffResultSpanStatus.NoChange) // Hoppa över denna rad
                                break;

                            leftLines.Add(GetLine(this._textComparer.LeftList, drs.SourceIndex + i));
                            rightLines.Add(GetLine(this._textComparer.RightList, drs.DestIndex + i));
                            leftLine2Row.Add(row, drs.SourceIndex + i);
                            rightLine2Row.Add(row, drs.DestIndex + i);

                            // Inte hoppa över skriv ut direkt
                            if (diffResultSpanLinesAndChar.NewStatus != DiffResultSpanStatus.NoChange)
                            {
                                leftLineHighlights.Add(row, DiffColorsBackground.FileIsDifferent);
                                rightLineHighlights.Add(row, DiffColorsBackground.FileIsDifferent);

                                this._diffLines.Add(row);
                                // Each character span that is not NoChange becomes one highlight
                                // on each side at the current row. A change present on one side
                                // only gets zero length on the other side through
                                // FindRapidWordBoundary.
                                foreach (DiffResultSpan d in diffResultSpanLinesAndChar.DiffResultSpanCharacters.List)
                                {
                                    // Add some charater coloring here.
                                    if (d.Status != DiffResultSpanStatus.NoChange) //Are different
                                    {
                                        int currentRow = row;
                                        DiffBounderyTotal c = FindRapidWordBoundary(diffResultSpanLinesAndChar.DiffResultSpanLine, d);
                                        leftLineCharacterHighlights.Add(charHighlight++, new CharacterBackgroundAdornmentManager.CharacterHighlightContainer(DiffColorsBackground.FileIsDifferentLetters, c.Source.Start, c.Source.Length, currentRow));
                                        if (c != null)
                                            rightLineCharacterHighlights.Add(charHighlight++, new CharacterBackgroundAdornmentManager.CharacterHighlightContainer(DiffColorsBackground.FileIsDifferentLetters, c.Dest.Start, c.Dest.Length, currentRow));
                                    }
                                }
                            }
                            row++;
                        }
                        break;
                }
            }

            // Marks must become fractions of the total row count before the adorners redraw, since
            // the adorners read this shared list.
            this.TransformAdornerDiffInfo(this._adornerDiffInfo, leftLines.Count);
            foreach (var elm in this._adorners)
                elm.InvalidateVisual();

            // Joining with "\n" makes row k line k of each document, matching the keys used above.
            // SetText replaces the whole document on each build.
            leftDocument.SetText(string.Join("\n", leftLines));
            rightDocument.SetText(string.Join("\n", rightLines));
            
            leftDocument.Properties["LineNumberMapping"] = leftLine2Row;
            rightDocument.Properties["LineNumberMapping"] = rightLine2Row;
        }

        /// <summary>
        /// Maps a character span to a start and length on each side; a span missing on one side
        /// gets length 0 there, at its index. NoChange spans throw, but BuildUI filters them out
        /// before calling.
        /// </summary>
        private DiffBounderyTotal FindRapidWordBoundary(DiffResultSpan drs, DiffResultSpan drsChar)
        {
            if (drsChar.Status == DiffResultSpanStatus.DeleteSource)
                return new DiffBounderyTotal() { Dest = new DiffBoundery() { Start = drsChar.DestIndex, Length = 0 }, Source = new DiffBoundery() { Start = drsChar.SourceIndex, Length = drsChar.Length } };
            else if (drsChar.Status == DiffResultSpanStatus.DeleteDest)
                return new DiffBounderyTotal() { Dest = new DiffBoundery() { Start = drsChar.DestIndex, Length = drsChar.Length }, Source = new DiffBoundery() { Start = drsChar.SourceIndex, Length = 0 } };
            else if (drsChar.Status == DiffResultSpanStatus.Replace)
                return new DiffBounderyTotal() { Dest = new DiffBoundery() { Start = drsChar.DestIndex, Length = drsChar.Length }, Source = new DiffBoundery() { Start = drsChar.SourceIndex, Length = drsChar.Length } };
            throw new NotImplementedException("Not implemented find boundery for " + drsChar.Status.ToString());
        }

        /// <summary>
        /// Converts row positions into fractions of the view height, centring each mark on its
        /// span. Example: a span at row 40 of 200 rows with length 10 gives Pos (40 + 5) / 200 =
        /// 0.225 and Length 10 / 200 = 0.05. The fields are double, so nothing is truncated.
        /// </summary>
        private void TransformAdornerDiffInfo(List<AdornerDiffInfo> diffInfo, int lineCount)
        {
            foreach (var info in diffInfo)
            {
                info.Pos = (info.Pos + info.Length / 2) / lineCount;
                info.Length = info.Length / lineCount;
            }
        }

        private string GetLine(DiffList_String list, int index)
        {
            return list.GetRawLine(index);
        }

        /// <summary>
        /// Copies the first visible line, horizontal offset and zoom from the view that raised the
        /// event to the other view. The inequality checks stop the echo: once the values match, the
        /// other view's layout event changes nothing. Rows line up because BuildUI gives both
        /// documents the same rows.
        /// </summary>
        private void ActiveView_TextAreaLayout(object sender, ActiproSoftware.Windows.Controls.SyntaxEditor.TextViewTextAreaLayoutEventArgs e)
        {
            if (_leftEditor.ActiveView.FirstVisiblePosition != _rightEditor.ActiveView.FirstVisiblePosition)
            {
                if (sender == _leftEditor.ActiveView)
                    _rightEditor.ActiveView.FirstVisiblePosition = _leftEditor.ActiveView.FirstVisiblePosition;
                else if (sender == _rightEditor.ActiveView)
                    _leftEditor.ActiveView.FirstVisiblePosition = _rightEditor.ActiveView.FirstVisiblePosition;
            }

            if (_leftEditor.ActiveView.FirstVisibleX != _rightEditor.ActiveView.FirstVisibleX)
            {
                if (sender == _leftEditor.ActiveView)
                    _rightEditor.ActiveView.FirstVisibleX = _leftEditor.ActiveView.FirstVisibleX;
                else if (sender == _rightEditor.ActiveView)
                    _leftEditor.ActiveView.FirstVisibleX = _rightEditor.ActiveView.FirstVisibleX;
            }

            if (_leftEditor.ZoomLevel != _rightEditor.ZoomLevel)
            {
                if (sender == _leftEditor.ActiveView)
                    _rightEditor.ZoomLevel = _leftEditor.ZoomLevel;
                else if (sender == _rightEditor.ActiveView)
                    _leftEditor.ZoomLevel = _rightEditor.ZoomLevel;
            }
        }

        /// <summary>
        /// Selects the next block of consecutive difference rows after the selection end, wrapping
        /// to the first block. Example with _diffLines [3, 4, 5, 9, 10] and the selection ending on
        /// row 1: index 0 is found, and the walk passes 3, 4 and 5 and stops at 9, so rows 3 to 5
        /// are selected. The next call starts after 5 and selects rows 9 to 10.
        /// </summary>
        private void NextDiffMethod()
        {
            if (_diffLines.Count == 0)
                return;

            int line = _leftEditor.ActiveView.Selection.EndPosition.Line;
            int i = _diffLines.FindIndex(l => l > line); // Hitta nästa diff-line

            // Gå till början om vi är i slutet
            if (i < 0)
                i = 0;

            // Find the first error
            int startSelectionLine = _diffLines[i];

            line = startSelectionLine - 1;

            while (i < _diffLines.Count)
            {
                if (_diffLines[i] != line + 1)
                    break;

                i++;
                line++;
            }
            i--; // Det steg vi gick för mycket

            int endSelectionLine = _diffLines[i];

            // The same row numbers work in both editors because the rows are aligned; the end
            // position is the end of that row's text.
            _leftEditor.ActiveView.Selection.SelectRange(new TextPosition(startSelectionLine, 0), new TextPosition(endSelectionLine, _leftEditor.Document.CurrentSnapshot.Lines[endSelectionLine].Length));
            _rightEditor.ActiveView.Selection.SelectRange(new TextPosition(startSelectionLine, 0), new TextPosition(endSelectionLine, _rightEditor.Document.CurrentSnapshot.Lines[endSelectionLine].Length));

            // Only the left view is scrolled; ActiveView_TextAreaLayout then brings the right view
            // into line.
            _leftEditor.ActiveView.Scroller.ScrollLineToVisibleMiddle();
            _leftEditor.ActiveView.FirstVisibleX = 0;
        }

        /// <summary>
        /// Mirror of NextDiffMethod, searching backwards from the selection start and wrapping to
        /// the last block. Example with [3, 4, 5, 9, 10] and the selection starting on row 9: the
        /// search skips 10 and 9 and stops at 5, and the backward walk passes 5, 4 and 3, so rows 3
        /// to 5 are selected.
        /// </summary>
        private void PreviousDiffMethod()
        {
            if (_diffLines.Count == 0)
                return;

            int line = _leftEditor.ActiveView.Selection.StartPosition.Line;

            int i = this._diffLines.Count - 1;

            while (i >= 0 && _diffLines[i] >= line) // Hitta nästa diff-line
                i--;

            // Gå till slutet om vi är i slutet
            if (i < 0)
                i = this._diffLines.Count - 1;

            // Find the first error
            int endSelectionLine = _diffLines[i];

            line = endSelectionLine + 1;

            while (i >= 0)
            {
                if (_diffLines[i] != line - 1)
                    break;

                i--;
                line--;
            }
            i++; // Det steg vi gick för mycket

            int startSelectionLine = _diffLines[i];

            _leftEditor.ActiveView.Selection.SelectRange(new TextPosition(startSelectionLine, 0), new TextPosition(endSelectionLine, _leftEditor.Document.CurrentSnapshot.Lines[endSelectionLine].Length));
            _rightEditor.ActiveView.Selection.SelectRange(new TextPosition(startSelectionLine, 0), new TextPosition(endSelectionLine, _rightEditor.Document.CurrentSnapshot.Lines[endSelectionLine].Length));

            _leftEditor.ActiveView.Scroller.ScrollLineToVisibleMiddle();
            _leftEditor.ActiveView.FirstVisibleX = 0;

        }

        /// <summary>
        /// One scrollbar mark. BuildUI fills Pos and Length as rows, TransformAdornerDiffInfo turns
        /// them into fractions of the row count, and the adorner scales them by the track height.
        /// </summary>
        private class AdornerDiffInfo
        {
            public double Pos;
            public double Length;
            public Brush Brush;
        }

        /// <summary>
        /// Draws the difference marks over the scrollbar track.
        /// </summary>
        private class DiffScrollBarAdorner : Adorner
        {
            private List<AdornerDiffInfo> _adornerDiffInfo;
            private Thumb _thumb;

            public DiffScrollBarAdorner(UIElement adornedElement, List<AdornerDiffInfo> adornerDiffInfo, Thumb thumb)
                : base(adornedElement)
            {
                // Hit testing is off, so clicks and drags reach the track and thumb underneath.
                this.IsHitTestVisible = false;
                _adornerDiffInfo = adornerDiffInfo;
                _thumb = thumb;
            }

            protected override void OnRender(DrawingContext dc)
            {
                base.OnRender(dc);

                // The thumb's centre travels over the track height minus the thumb height, so
                // fraction 0 maps to half a thumb below the top. Example: a 300 track and a 40
                // thumb give rH 260; Pos 0.225 centres the mark at 0.225 × 260 + 20 = 78.5, and
                // Length 0.05 gives a 13-pixel mark.
                double rH = this.AdornedElement.RenderSize.Height - _thumb.RenderSize.Height;
                double rW = this.AdornedElement.RenderSize.Width - 2;

                double htof = this._thumb.RenderSize.Height / 2;

                foreach (var diff in _adornerDiffInfo)
                {
                    // Marks are at least 5 pixels high, so a one-line change in a long text stays
                    // visible; each mark is 3 pixels wide near the track's right edge.
                    double markHeight = Math.Max(diff.Length * rH, 5);
                    Rect r = new Rect(rW, diff.Pos * rH - markHeight / 2 + htof, 3, markHeight);
                    dc.DrawRectangle(diff.Brush, null, r);
                }
            }
        }
    }
}
