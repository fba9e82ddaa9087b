// Stand-in for the third-party code-editor control and its text framework (see README).
// IntelliPrompt: completion lists, quick info and parameter info. Sessions keep what is set on
// them and show nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using ActiproSoftware.Products.SyntaxEditor;
using ActiproSoftware.Text;
using ActiproSoftware.Text.RegularExpressions;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt
{
    public enum IntelliPromptSessionTypes
    {
        Completion,
        ParameterInfo
    }

    public interface IIntelliPromptSession
    {
        IEditorView View { get; }

        bool IsOpen { get; }

        void Close(bool cancelled);
    }

    public interface IParameterInfoSession : IIntelliPromptSession
    {
        IList<ISignatureItem> Items { get; }

        TextSnapshotRange SnapshotRange { get; }

        void Refresh();
    }

    public interface ICompletionItem
    {
        string Text { get; }

        object Tag { get; set; }

        string AutoCompletePreText { get; }

        string AutoCompletePostText { get; }
    }

    public interface IContentProvider
    {
        object GetContent();
    }

    public interface IParameterizedContentProvider : IContentProvider
    {
        int? ParameterIndex { get; set; }
    }

    public interface ISignatureItem
    {
        IContentProvider ContentProvider { get; }
    }

    public interface IParameterInfoProvider
    {
        bool RequestSession(IEditorView view);
    }

    public class IntelliPromptManager
    {
        public IntelliPromptSessionCollection Sessions { get; } = new IntelliPromptSessionCollection();

        /// <summary>
        /// Empty here, so any open sessions stay as they are; the library's manager closes every
        /// open IntelliPrompt session.
        /// </summary>
        public void CloseAllSessions()
        {
        }
    }

    /// <summary>
    /// The open sessions of an editor, by type; the stand-in opens none.
    /// </summary>
    public class IntelliPromptSessionCollection
    {
        public IIntelliPromptSession this[IntelliPromptSessionTypes sessionType]
        {
            get { return null; }
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation
{
    public enum CompletionSelectionState
    {
        Selected
    }

    [Flags]
    public enum CompletionMatchOptions
    {
        None = 0,
        IsCaseInsensitive = 1
    }

    public enum CompletionFilterDisplayMode
    {
        Tab,
        AllTab
    }

    public class CompletionItem : ICompletionItem
    {
        public CompletionItem(string text, IImageSourceProvider imageSourceProvider)
            : this(text, imageSourceProvider, null)
        {
        }

        public CompletionItem(string text, IImageSourceProvider imageSourceProvider, IContentProvider descriptionProvider)
            : this(text, imageSourceProvider, descriptionProvider, text, null)
        {
        }

        public CompletionItem(string text, IImageSourceProvider imageSourceProvider, IContentProvider descriptionProvider, string autoCompletePreText, string autoCompletePostText)
        {
            Text = text;
            ImageSourceProvider = imageSourceProvider;
            DescriptionProvider = descriptionProvider;
            AutoCompletePreText = autoCompletePreText;
            AutoCompletePostText = autoCompletePostText;
        }

        public string Text { get; }

        public IImageSourceProvider ImageSourceProvider { get; }

        public IContentProvider DescriptionProvider { get; }

        public string AutoCompletePreText { get; }

        public string AutoCompletePostText { get; }

        public object Tag { get; set; }
    }

    public class CompletionSelection
    {
        public CompletionSelection(ICompletionItem item, CompletionSelectionState state)
        {
            Item = item;
            State = state;
        }

        public ICompletionItem Item { get; }

        public CompletionSelectionState State { get; }
    }

    /// <summary>
    /// Hides the items for which the predicate returns true while the filter is on.
    /// </summary>
    public class CompletionFilter
    {
        public CompletionFilter(string key, Func<CompletionSession, ICompletionItem, bool> predicate)
        {
            Key = key;
            Predicate = predicate;
        }

        public string Key { get; }

        public Func<CompletionSession, ICompletionItem, bool> Predicate { get; }

        public CompletionFilterDisplayMode DisplayMode { get; set; }

        public object Content { get; set; }
    }

    /// <summary>
    /// A completion list. Open only records the view; the list is never shown or committed.
    /// </summary>
    public class CompletionSession : IIntelliPromptSession
    {
        public IList<ICompletionItem> Items { get; } = new List<ICompletionItem>();

        public IList<CompletionFilter> Filters { get; } = new List<CompletionFilter>();

        public bool CanCommitWithoutPopup { get; set; }

        public bool CanFilterUnmatchedItems { get; set; }

        public bool CanHighlightMatchedText { get; set; }

        public bool IsEnterKeyHandledOnCommit { get; set; }

        public CompletionMatchOptions MatchOptions { get; set; }

        public CharClass CommitCharacters { get; set; }

        public object Context { get; set; }

        public CompletionSelection Selection { get; set; }

        public IEditorView View { get; private set; }

        /// <summary>
        /// Stays false even after Open, so code that checks IsOpen after opening a list sees it as
        /// closed; in the library this is true while the popup is showing.
        /// </summary>
        public bool IsOpen
        {
            get { return false; }
        }

        public TextSnapshotRange SnapshotRange { get; private set; }

        public string TypedText
        {
            get { return SnapshotRange.Snapshot != null ? SnapshotRange.Text : null; }
        }

        /// <summary>
        /// None of these three events is raised in this stub, whereas the library raises them when
        /// the selection moves, when the list closes and when an item is committed.
        /// </summary>
        public event EventHandler SelectionChanged;

        public event EventHandler<CancelEventArgs> Closed;

        public event EventHandler Committed;

        public void SortItems(IComparer<ICompletionItem> comparer)
        {
            List<ICompletionItem> sorted = Items.OrderBy(i => i, comparer).ToList();
            Items.Clear();
            foreach (ICompletionItem item in sorted)
            {
                Items.Add(item);
            }
        }

        public void Open(IEditorView view)
        {
            View = view;
            SnapshotRange = new TextSnapshotRange(view.CurrentSnapshot, view.Selection.EndOffset);
        }

        public void Close(bool cancelled)
        {
        }
    }

    public abstract class CompletionProviderBase
    {
        public abstract bool RequestSession(IEditorView view, bool canCommitWithoutPopup);
    }

    /// <summary>
    /// Content from a small HTML-like markup; the stand-in shows it as plain text.
    /// </summary>
    public class HtmlContentProvider : IContentProvider
    {
        public HtmlContentProvider(string htmlSnippet)
        {
            HtmlSnippet = htmlSnippet;
        }

        public string HtmlSnippet { get; }

        public static string Escape(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        public object GetContent()
        {
            return new TextBlock { Text = HtmlSnippet };
        }
    }

    public class QuickInfoSession : IIntelliPromptSession
    {
        public object Context { get; set; }

        public object Content { get; set; }

        public double MaxWidth { get; set; }

        public IEditorView View { get; private set; }

        public TextRange TextRange { get; private set; }

        public bool IsOpen
        {
            get { return false; }
        }

        /// <summary>
        /// Only stores the view and range; the library opens a quick-info popup at that range
        /// showing Content.
        /// </summary>
        public void Open(IEditorView view, TextRange textRange)
        {
            View = view;
            TextRange = textRange;
        }

        public void Close(bool cancelled)
        {
        }
    }

    public abstract class QuickInfoProviderBase
    {
        protected QuickInfoProviderBase(string key, params Ordering[] orderings)
        {
            Key = key;
            Orderings = orderings;
        }

        public string Key { get; }

        public IEnumerable<Ordering> Orderings { get; }

        protected virtual IEnumerable<Type> ContextTypes
        {
            get { return Enumerable.Empty<Type>(); }
        }

        public abstract object GetContext(IEditorView view, int offset);

        protected abstract bool RequestSession(IEditorView view, object context);
    }

    public abstract class ParameterInfoProviderBase : IParameterInfoProvider
    {
        public abstract bool RequestSession(IEditorView view);
    }

    public class SignatureItem : ISignatureItem
    {
        public SignatureItem(IContentProvider contentProvider)
        {
            ContentProvider = contentProvider;
        }

        public IContentProvider ContentProvider { get; }
    }

    public class ParameterInfoSession : IParameterInfoSession
    {
        public IList<ISignatureItem> Items { get; } = new List<ISignatureItem>();

        public IEditorView View { get; private set; }

        public TextSnapshotRange SnapshotRange { get; private set; }

        public bool IsOpen
        {
            get { return false; }
        }

        public void Open(IEditorView view, TextRange textRange)
        {
            View = view;
            SnapshotRange = new TextSnapshotRange(view.CurrentSnapshot, textRange);
        }

        /// <summary>
        /// Empty here; in the library it updates the open popup's display.
        /// </summary>
        public void Refresh()
        {
        }

        public void Close(bool cancelled)
        {
        }
    }

    public class SquiggleTagQuickInfoProvider
    {
    }

    public class CollapsedRegionQuickInfoProvider
    {
    }
}

namespace ActiproSoftware.Text.RegularExpressions
{
    /// <summary>
    /// A set of characters.
    /// </summary>
    public class CharClass
    {
        public static readonly CharClass LineTerminator = new CharClass("\n");

        private CharClass(string characters)
        {
            Characters = characters;
        }

        public string Characters { get; }
    }
}

namespace ActiproSoftware.Products.SyntaxEditor
{
    public interface IImageSourceProvider
    {
    }

    public enum CommonImage
    {
        CodeSnippet,
        FieldPublic,
        Keyword,
        MethodPublic,
        StructurePublic
    }

    public class CommonImageSourceProvider : IImageSourceProvider
    {
        public CommonImageSourceProvider(CommonImage image)
        {
            Image = image;
        }

        public CommonImage Image { get; }
    }

    public enum SRName
    {
        UICompletionListNoItemsText
    }

    /// <summary>
    /// The product's user-interface strings, which callers may replace.
    /// </summary>
    public static class SR
    {
        private static readonly Dictionary<string, string> _customStrings = new Dictionary<string, string>();

        /// <summary>
        /// Nothing in this stub reads the stored string, while the library uses a custom string in
        /// place of the built-in user-interface text with that name.
        /// </summary>
        public static void SetCustomString(string name, string value)
        {
            _customStrings[name] = value;
        }
    }
}
