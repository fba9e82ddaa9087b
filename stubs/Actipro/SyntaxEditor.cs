// Stand-in for the third-party code-editor control and its text framework (see README).
// The editor control and its view. They keep what is set on them and draw nothing; the view's
// text, selection and caret are read from the editor's document.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Searching;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

// The XML namespace the .xaml files use for the editor control.
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/syntaxeditor", "ActiproSoftware.Windows.Controls.SyntaxEditor")]

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    public class SyntaxEditor : Control
    {
        private IEditorDocument _document = new EditorDocument();

        public SyntaxEditor()
        {
            ActiveView = new EditorView(this);
            Caret = new Caret(this);
            IntelliPrompt = new IntelliPromptManager();
            PrintSettings = new PrintSettings();
            ZoomLevel = 1.0;
            LineNumberMarginFontFamily = new FontFamily("Consolas");
            LineNumberMarginFontSize = 13;
            LineNumberMarginForeground = Brushes.Teal;
        }

        public IEditorDocument Document
        {
            get { return _document; }
            set { _document = value ?? new EditorDocument(); }
        }

        /// <summary>
        /// The document's text.
        /// </summary>
        public string Text
        {
            get { return _document.CurrentSnapshot.Text; }
            set { _document.SetText(value); }
        }

        public bool IsDocumentReadOnly
        {
            get { return _document.IsReadOnly; }
        }

        public IEditorView ActiveView { get; }

        public Caret Caret { get; }

        public IntelliPromptManager IntelliPrompt { get; }

        public PrintSettings PrintSettings { get; }

        public double ZoomLevel { get; set; }

        public bool AreLineModificationMarksVisible { get; set; }

        public bool AreWordWrapGlyphsVisible { get; set; }

        public bool CanSplitHorizontally { get; set; }

        public WordWrapMode WordWrapMode { get; set; }

        public bool IsCollapsibleRegionHighlightingEnabled { get; set; }

        public bool IsCurrentLineHighlightingEnabled { get; set; }

        public bool IsIncrementalSearchResultHighlightingEnabled { get; set; }

        public bool IsIndicatorMarginVisible { get; set; }

        public bool IsLineNumberMarginVisible { get; set; }

        public bool IsOutliningMarginVisible { get; set; }

        public bool IsRulerMarginVisible { get; set; }

        public bool IsSelectionMarginVisible { get; set; }

        public bool IsWhitespaceVisible { get; set; }

        public FontFamily LineNumberMarginFontFamily { get; set; }

        public double LineNumberMarginFontSize { get; set; }

        public Brush LineNumberMarginForeground { get; set; }

        /// <summary>
        /// None of the events declared here is ever raised in this stub. The real editor raises
        /// them when the document's read-only state or parse data changes, when its user interface
        /// should update, when the view selection changes, and on cut, copy or drag, so handlers
        /// attached here never run.
        /// </summary>
        public event RoutedEventHandler DocumentIsReadOnlyChanged;

        public event RoutedEventHandler DocumentParseDataChanged;

        public event RoutedEventHandler UserInterfaceUpdate;

        public event EventHandler<EditorViewSelectionEventArgs> ViewSelectionChanged;

        public event EventHandler<CutCopyDragEventArgs> CutCopyDrag;
    }

    /// <summary>
    /// The caret sits at the end of the active view's selection.
    /// </summary>
    public class Caret
    {
        private readonly SyntaxEditor _editor;

        internal Caret(SyntaxEditor editor)
        {
            _editor = editor;
        }

        public int Offset
        {
            get { return _editor.ActiveView.Selection.EndOffset; }
            set
            {
                _editor.ActiveView.Selection.StartOffset = value;
                _editor.ActiveView.Selection.EndOffset = value;
            }
        }

        public TextPosition Position
        {
            get { return _editor.Document.CurrentSnapshot.OffsetToPosition(Offset); }
            set { Offset = _editor.Document.CurrentSnapshot.PositionToOffset(value); }
        }
    }

    public class PrintSettings
    {
        /// <summary>
        /// The stand-in prints an empty document.
        /// </summary>
        public System.Windows.Documents.FixedDocument CreateFixedDocument(SyntaxEditor editor)
        {
            return new System.Windows.Documents.FixedDocument();
        }
    }

    public interface IEditorView
    {
        SyntaxEditor SyntaxEditor { get; }

        ITextSnapshot CurrentSnapshot { get; }

        EditorViewSelection Selection { get; }

        string SelectedText { get; }

        FrameworkElement VisualElement { get; }

        IList<IEditorViewLine> VisibleViewLines { get; }

        TextPosition FirstVisiblePosition { get; set; }

        double FirstVisibleX { get; set; }

        Rect TextAreaViewportBounds { get; }

        ISearchOptions HighlightedResultSearchOptions { get; set; }

        EditorViewScroller Scroller { get; }

        EditorViewSearcher Searcher { get; }

        event EventHandler<EditorViewSelectionEventArgs> SelectionChanged;

        event EventHandler<TextViewTextAreaLayoutEventArgs> TextAreaLayout;

        event EventHandler MarginsDestroyed;

        ITextSnapshotReader GetReader();

        string GetCurrentWordText();

        void ExecuteEditAction(IEditAction action);

        void DeleteSelectedText(TextChangeTypes type);

        bool Focus();

        IEditorViewLine GetViewLine(TextPosition position);

        IEditorViewLine GetViewLine(double y, LocationToPositionAlgorithm algorithm);

        TextBounds GetCharacterBounds(TextPosition position);

        Rect TransformFromTextArea(Rect rect);
    }

    internal sealed class EditorView : IEditorView
    {
        public EditorView(SyntaxEditor editor)
        {
            SyntaxEditor = editor;
            Selection = new EditorViewSelection(this);
            Scroller = new EditorViewScroller();
            Searcher = new EditorViewSearcher();
        }

        public SyntaxEditor SyntaxEditor { get; }

        public ITextSnapshot CurrentSnapshot
        {
            get { return SyntaxEditor.Document.CurrentSnapshot; }
        }

        public EditorViewSelection Selection { get; }

        public string SelectedText
        {
            get { return Selection.SnapshotRange.Text; }
        }

        public FrameworkElement VisualElement
        {
            get { return SyntaxEditor; }
        }

        /// <summary>
        /// Always empty in this stub, since nothing is laid out; the real view lists the lines
        /// currently on screen.
        /// </summary>
        public IList<IEditorViewLine> VisibleViewLines { get; } = new List<IEditorViewLine>();

        public TextPosition FirstVisiblePosition { get; set; }

        public double FirstVisibleX { get; set; }

        public Rect TextAreaViewportBounds
        {
            // Always Rect.Empty here, whereas the real view gives the bounds of its visible text
            // area.
            get { return Rect.Empty; }
        }

        public ISearchOptions HighlightedResultSearchOptions { get; set; }

        public EditorViewScroller Scroller { get; }

        public EditorViewSearcher Searcher { get; }

        /// <summary>
        /// This event and the two below are never raised in this stub; the real view raises them
        /// when the selection changes, after text area layout and when its margins are destroyed.
        /// </summary>
        public event EventHandler<EditorViewSelectionEventArgs> SelectionChanged;

        public event EventHandler<TextViewTextAreaLayoutEventArgs> TextAreaLayout;

        public event EventHandler MarginsDestroyed;

        public ITextSnapshotReader GetReader()
        {
            return CurrentSnapshot.GetReader(Selection.EndOffset);
        }

        /// <summary>
        /// The letters, digits and underscores around the caret.
        /// </summary>
        public string GetCurrentWordText()
        {
            string text = CurrentSnapshot.Text;
            int start = Selection.EndOffset;
            int end = start;
            while (start > 0 && IsWordCharacter(text[start - 1]))
            {
                start--;
            }
            while (end < text.Length && IsWordCharacter(text[end]))
            {
                end++;
            }
            return text.Substring(start, end - start);
        }

        /// <summary>
        /// The stand-in runs no edit actions.
        /// </summary>
        public void ExecuteEditAction(IEditAction action)
        {
        }

        /// <summary>
        /// Empty body: the selected text stays in the document, unlike the real view, which deletes
        /// it.
        /// </summary>
        public void DeleteSelectedText(TextChangeTypes type)
        {
        }

        public bool Focus()
        {
            return SyntaxEditor.Focus();
        }

        /// <summary>
        /// Both overloads give null here for every position or coordinate; the real view returns
        /// the view line found there.
        /// </summary>
        public IEditorViewLine GetViewLine(TextPosition position)
        {
            return null;
        }

        public IEditorViewLine GetViewLine(double y, LocationToPositionAlgorithm algorithm)
        {
            return null;
        }

        /// <summary>
        /// Gives an all-zero TextBounds for every position, whereas the real view measures the
        /// character on screen.
        /// </summary>
        public TextBounds GetCharacterBounds(TextPosition position)
        {
            return default(TextBounds);
        }

        /// <summary>
        /// Returns the rectangle unchanged; the real view translates it from text-area coordinates
        /// into the view's.
        /// </summary>
        public Rect TransformFromTextArea(Rect rect)
        {
            return rect;
        }

        private static bool IsWordCharacter(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }
    }

    /// <summary>
    /// The selected range of a view, from its start (anchor) to its end (caret); offsets are
    /// kept within the current snapshot.
    /// </summary>
    public class EditorViewSelection
    {
        private readonly EditorView _view;
        private int _startOffset;
        private int _endOffset;

        internal EditorViewSelection(EditorView view)
        {
            _view = view;
        }

        /// <summary>
        /// The setter only stores the value and raises no SelectionChanged, unlike the real
        /// selection. The getter clamps the value to the current text, so a stored offset is not
        /// moved by edits made before it, as a real selection would be.
        /// </summary>
        public int StartOffset
        {
            get { return Clamp(_startOffset); }
            set { _startOffset = value; }
        }

        public int EndOffset
        {
            get { return Clamp(_endOffset); }
            set { _endOffset = value; }
        }

        public int FirstOffset
        {
            get { return Math.Min(StartOffset, EndOffset); }
        }

        public int LastOffset
        {
            get { return Math.Max(StartOffset, EndOffset); }
        }

        public int Length
        {
            get { return LastOffset - FirstOffset; }
        }

        public bool IsZeroLength
        {
            get { return StartOffset == EndOffset; }
        }

        /// <summary>
        /// Fixed at ContinuousStream in this stub, whereas the real editor also supports block
        /// selection.
        /// </summary>
        public SelectionModes Mode
        {
            get { return SelectionModes.ContinuousStream; }
        }

        public TextPosition StartPosition
        {
            get { return _view.CurrentSnapshot.OffsetToPosition(StartOffset); }
        }

        public TextPosition EndPosition
        {
            get { return _view.CurrentSnapshot.OffsetToPosition(EndOffset); }
        }

        public TextPositionRange PositionRange
        {
            get { return new TextPositionRange(StartPosition, EndPosition); }
            set { SelectRange(value.StartPosition, value.EndPosition); }
        }

        public TextSnapshotOffset EndSnapshotOffset
        {
            get { return new TextSnapshotOffset(_view.CurrentSnapshot, EndOffset); }
        }

        public TextSnapshotRange SnapshotRange
        {
            get { return new TextSnapshotRange(_view.CurrentSnapshot, FirstOffset, LastOffset); }
        }

        public TextRange[] GetTextRanges()
        {
            return new[] { new TextRange(FirstOffset, LastOffset) };
        }

        public void SelectRange(TextRange textRange)
        {
            StartOffset = textRange.StartOffset;
            EndOffset = textRange.EndOffset;
        }

        public void SelectRange(TextPosition startPosition, TextPosition endPosition)
        {
            ITextSnapshot snapshot = _view.CurrentSnapshot;
            StartOffset = snapshot.PositionToOffset(startPosition);
            EndOffset = snapshot.PositionToOffset(endPosition);
        }

        private int Clamp(int offset)
        {
            return Math.Max(0, Math.Min(offset, _view.CurrentSnapshot.Length));
        }
    }

    public class EditorViewScroller
    {
        /// <summary>
        /// Both scroll methods have empty bodies here; the real scroller moves the view to the
        /// document start or brings the caret line to the middle.
        /// </summary>
        public void ScrollToDocumentStart()
        {
        }

        public void ScrollLineToVisibleMiddle()
        {
        }
    }

    /// <summary>
    /// Finds and replaces in the view; the stand-in finds nothing.
    /// </summary>
    public class EditorViewSearcher
    {
        public ISearchResultSet FindNext(ISearchOptions options)
        {
            return new SearchResultSet();
        }

        /// <summary>
        /// Leaves the text unchanged and gives an empty set, unlike the real searcher, which
        /// replaces the next match.
        /// </summary>
        public ISearchResultSet ReplaceNext(ISearchOptions options)
        {
            return new SearchResultSet();
        }
    }

    public interface IEditAction
    {
    }

    public interface ITextViewLine
    {
    }

    public interface IEditorViewLine : ITextViewLine
    {
        TextPosition StartPosition { get; }

        TextPosition EndPosition { get; }

        Rect Bounds { get; }

        double Baseline { get; }

        TextViewLineVisibility Visibility { get; }
    }

    public enum TextViewLineVisibility
    {
        Visible,
        Invisible
    }

    public struct TextBounds
    {
        public TextBounds(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public double Left { get; }

        public double Top { get; }

        public double Width { get; }

        public double Height { get; }

        public double Right
        {
            get { return Left + Width; }
        }

        public double Bottom
        {
            get { return Top + Height; }
        }
    }

    public enum LocationToPositionAlgorithm
    {
        BestFit
    }

    public enum WordWrapMode
    {
        None,
        Word
    }

    public enum SelectionModes
    {
        ContinuousStream
    }

    public enum CutCopyDragAction
    {
        Drag
    }

    public class CutCopyDragEventArgs : EventArgs
    {
        public CutCopyDragEventArgs(CutCopyDragAction action, IDataObject dataStore)
        {
            Action = action;
            DataStore = dataStore;
        }

        public CutCopyDragAction Action { get; }

        public IDataObject DataStore { get; }
    }

    public class EditorSnapshotChangedEventArgs : EventArgs
    {
        public EditorSnapshotChangedEventArgs(ITextChange textChange, ITextSnapshot newSnapshot, TextSnapshotRange changedSnapshotRange, string typedText, bool isTypedWordStart)
        {
            TextChange = textChange;
            NewSnapshot = newSnapshot;
            ChangedSnapshotRange = changedSnapshotRange;
            TypedText = typedText;
            IsTypedWordStart = isTypedWordStart;
        }

        public ITextChange TextChange { get; }

        public ITextSnapshot NewSnapshot { get; }

        public TextSnapshotRange ChangedSnapshotRange { get; }

        public string TypedText { get; }

        public bool IsTypedWordStart { get; }
    }

    public class EditorSnapshotChangingEventArgs : EventArgs
    {
        public EditorSnapshotChangingEventArgs(ITextChange textChange, string typedText)
        {
            TextChange = textChange;
            TypedText = typedText;
        }

        public ITextChange TextChange { get; }

        public string TypedText { get; }

        public bool Cancel { get; set; }
    }

    public class EditorViewSelectionEventArgs : EventArgs
    {
        public EditorViewSelectionEventArgs(IEditorView view, TextPosition lastCaretPosition, TextPosition caretPosition)
        {
            View = view;
            LastCaretPosition = lastCaretPosition;
            CaretPosition = caretPosition;
        }

        public IEditorView View { get; }

        public TextPosition LastCaretPosition { get; }

        public TextPosition CaretPosition { get; }
    }

    public class TextViewTextAreaLayoutEventArgs : EventArgs
    {
    }

    public interface IEditorDocumentTextChangeEventSink
    {
        void NotifyDocumentTextChanging(SyntaxEditor editor, EditorSnapshotChangingEventArgs e);

        void NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e);
    }

    public interface IEditorViewSelectionChangeEventSink
    {
        void NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e);
    }

    public interface IEditorViewKeyInputEventSink
    {
        void NotifyKeyDown(IEditorView view, KeyEventArgs e);

        void NotifyKeyUp(IEditorView view, KeyEventArgs e);
    }

    /// <summary>
    /// Registers the classification types of the editor's display items; the stand-in has none.
    /// </summary>
    public class DisplayItemClassificationTypeProvider
    {
        public void RegisterAll()
        {
        }
    }

    /// <summary>
    /// Names the tagger type that views of a language get; kept only.
    /// </summary>
    public class TextViewTaggerProvider<T>
    {
        public TextViewTaggerProvider(Type taggerType)
        {
            TaggerType = taggerType;
        }

        public Type TaggerType { get; }
    }

    public static class EditorCommands
    {
        public static readonly RoutedUICommand CutToClipboard = Create("CutToClipboard");
        public static readonly RoutedUICommand CopyToClipboard = Create("CopyToClipboard");
        public static readonly RoutedUICommand PasteFromClipboard = Create("PasteFromClipboard");
        public static readonly RoutedUICommand Undo = Create("Undo");
        public static readonly RoutedUICommand Redo = Create("Redo");
        public static readonly RoutedUICommand Delete = Create("Delete");
        public static readonly RoutedUICommand SelectAll = Create("SelectAll");
        public static readonly RoutedUICommand CommentLines = Create("CommentLines");
        public static readonly RoutedUICommand UncommentLines = Create("UncommentLines");
        public static readonly RoutedUICommand FormatDocument = Create("FormatDocument");
        public static readonly RoutedUICommand FormatSelection = Create("FormatSelection");
        public static readonly RoutedUICommand Indent = Create("Indent");
        public static readonly RoutedUICommand Outdent = Create("Outdent");
        public static readonly RoutedUICommand ConvertSpacesToTabs = Create("ConvertSpacesToTabs");
        public static readonly RoutedUICommand ConvertTabsToSpaces = Create("ConvertTabsToSpaces");
        public static readonly RoutedUICommand ToggleOutliningExpansion = Create("ToggleOutliningExpansion");
        public static readonly RoutedUICommand ToggleAllOutliningExpansion = Create("ToggleAllOutliningExpansion");

        private static RoutedUICommand Create(string name)
        {
            return new RoutedUICommand(name, name, typeof(EditorCommands));
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.EditActions
{
    /// <summary>
    /// Types text at the caret (the stand-in's views run no edit actions).
    /// </summary>
    public class TypingAction : IEditAction
    {
        public TypingAction(string text)
            : this(text, true)
        {
        }

        public TypingAction(string text, bool isOverwriteModeAware)
        {
            Text = text;
            IsOverwriteModeAware = isOverwriteModeAware;
        }

        public string Text { get; }

        public bool IsOverwriteModeAware { get; }
    }

    public class DeleteAction : IEditAction
    {
    }

    public class InsertLineBreakAction : IEditAction
    {
    }

    public class SelectWordAction : IEditAction
    {
    }

    public class SelectToPreviousWordAction : IEditAction
    {
    }
}
