/*
 * Gives every occurrence of the symbol under the caret a translucent gray background in one editor
 * view. A selection change clears the current symbol and sets a flag. On the next
 * UserInterfaceUpdate the symbol is resolved from the caret context and the whole document is
 * invalidated, so GetTags runs again. GetTags walks the tokens in each requested range. An
 * identifier whose name matches case-insensitively is looked up from the scope URL of the AST
 * nodes on the path to that token, and it is tagged only if that lookup returns the same symbol
 * URL. Same-named symbols from other scopes therefore stay unmarked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    internal class WordHighlightTagger : TaggerBase<IClassificationTag>
    {
        private static IClassificationType _classificationType;
        private static ClassificationTag _classificationTag;
        /// <summary>
        /// Runs once per type. All instances share one classification tag, registered with a
        /// background of alpha 64 out of 255 (about a quarter opaque) on gray 192.
        /// </summary>
        static WordHighlightTagger()
        {
            _classificationType = new ClassificationType("WordHighlight") as IClassificationType;
            _classificationTag = new ClassificationTag(_classificationType);

            SolidColorBrush background = new SolidColorBrush(Color.FromArgb(64, 192, 192, 192));
            AmbientHighlightingStyleRegistry.Instance.Register(_classificationType, new HighlightingStyle(null, background));
        }

        private IEditorView _view;
        private RapidSymbol _symbol;
        /// <summary>
        /// Set on every selection change and by GetTags when parse data is stale; it makes the next
        /// UserInterfaceUpdate recompute _symbol.
        /// </summary>
        private bool _selectionChanged = false;

        public WordHighlightTagger(IEditorView view)
            : base("WordHighlightTagger", new Ordering[] { new Ordering("Token", OrderPlacement.First) }, view.SyntaxEditor.Document)
        {
            _view = view;
            _view.SelectionChanged += _view_SelectionChanged;

            // Future highlights are UpdateLayout-driven
            _view.SyntaxEditor.UserInterfaceUpdate += SyntaxEditor_UserInterfaceUpdate;
        }

        private void SyntaxEditor_UserInterfaceUpdate(object sender, RoutedEventArgs e)
        {
            // Was the selection changed?
            if (_selectionChanged)
            {
                // Analyze the context, in order to get the current symbol
                RapidCodeContext context = RapidCodeContext.Create(_view.SyntaxEditor);
                // If the caret is not on a symbol, _symbol stays null (it was cleared on the
                // selection change), so nothing is highlighted.
                if (context != null && context.Symbol != null)
                {
                    _symbol = context.Symbol;
                    OnTagsChanged(new TagsChangedEventArgs(new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, _view.SyntaxEditor.Document.CurrentSnapshot.TextRange)));
                }
                // The flag is cleared even when no symbol was found, so the context is not
                // analyzed again until the next selection change.
                _selectionChanged = false;
            }
        }

        private void _view_SelectionChanged(object sender, EditorViewSelectionEventArgs e)
        {
            _selectionChanged = true;
            // TagsChanged is raised only when there were highlights to remove, which avoids
            // invalidating the document on every caret move.
            if (_symbol != null)
            {
                _symbol = null;
                OnTagsChanged(new TagsChangedEventArgs(new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, _view.SyntaxEditor.Document.CurrentSnapshot.TextRange)));
            }
        }

        public override IEnumerable<TagSnapshotRange<IClassificationTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            if (_symbol == null)
                yield break;

            // Inside of a task context?
            RapidTaskContext ctx = _view.SyntaxEditor.Document.RapidTaskContext();
            if (ctx == null)
                yield break;

            RapidParseData pd = (RapidParseData)_view.SyntaxEditor.Document.ParseData;
            // Parse data that is missing or belongs to another snapshot cannot map offsets to AST
            // nodes. Re-arming the flag makes the next UserInterfaceUpdate look up the symbol
            // again and, if it is found, raise TagsChanged once more.
            if (pd == null || pd.Snapshot != _view.CurrentSnapshot)
            {
                _selectionChanged = true;
                yield break;
            }

            foreach (TextSnapshotRange snapshotRange in snapshotRanges)
            {
                if (snapshotRange.IsZeroLength) continue;
                ITextSnapshotReader reader = snapshotRange.Snapshot.GetReader(snapshotRange.StartOffset);
                // Moving back to the start of the token that holds the range start means an
                // identifier crossing the range boundary is still checked.
                reader.GoToCurrentTokenStart();
                while (reader.Offset < snapshotRange.EndOffset)
                {
                    // Is it an identifier?
                    if (reader.Token.Id == (int)RapidToken.Identifier && string.Equals(reader.TokenText, _symbol.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Find the URL of the parent rapid element
                        if (pd.Ast != null)
                        {
                            // Starting from the task URL, each node on the path that has a symbol
                            // overwrites parentUrl, so the last mapped node decides the scope for
                            // the lookup.
                            IEnumerable<IAstNode> pathNodes = pd.Ast.TraverseTo(reader.Token.StartOffset);
                            string parentUrl = (string)ctx.TaskUrl;
                            foreach (IAstNode node in pathNodes)
                            {
                                if (pd.AstNodeToSymbolMap.ContainsKey(node))
                                    parentUrl = (string)pd.AstNodeToSymbolMap[node].Url;
                            }

                            // URLs are compared as strings. A null parentUrl skips the lookup, and
                            // the identifier is then not tagged.
                            RapidSymbol foundSymbol = parentUrl == null ? null : ctx.SymbolTable.FindSymbolFromLocation(_symbol.Name, (RapidUrl)parentUrl, null);
                            if (foundSymbol != null && (string)foundSymbol.Url == (string)_symbol.Url)
                            {
                                yield return new TagSnapshotRange<IClassificationTag>(
                                    new TextSnapshotRange(snapshotRange.Snapshot, reader.Token.TextRange),
                                    _classificationTag);
                            }
                        }
                    }

                    // GoToNextToken returns false at the end of the snapshot, which ends the walk
                    // even if EndOffset has not been reached.
                    if (!reader.GoToNextToken())
                        break;
                }
            }

            yield break;
        }

        /// <summary>
        /// The view events are unhooked and _view is set to null, so a second close does not
        /// unsubscribe again and the tagger no longer holds on to the view.
        /// </summary>
        protected override void OnClosed()
        {
            if (_view != null)
            {
                _view.SelectionChanged -= _view_SelectionChanged;
                _view.SyntaxEditor.UserInterfaceUpdate -= SyntaxEditor_UserInterfaceUpdate;
                _view = null;
            }

            base.OnClosed();
        }
    }
}
