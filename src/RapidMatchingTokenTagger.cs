/*
 * Highlights the bracket pair at the caret with a translucent grey background. On each selection
 * change, Update reads the token at the caret. An opening ( or [ there is matched forwards;
 * otherwise a closing ) or ] just before the caret is matched backwards. FindMatchingTokens stores
 * both ends in _leftRange and _rightRange, and Update raises TagsChanged for the old and new
 * spans. The editor then asks GetTags again, which tags only the stored ranges that fall inside
 * the requested ranges.
 */
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using Media = System.Windows.Media;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.Services.Rapid.Language;
using Text = ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid
{
    class RapidMatchingTokenTagger : TaggerBase<IClassificationTag>
    {
        /// <summary>
        /// Shared by all instances; the static constructor creates the type and registers its style
        /// once for the whole process.
        /// </summary>
        private static IClassificationType _classificationType;
        private static ClassificationTag _classificationTag;

        private IEditorView _view;
        private TextSnapshotRange? _leftRange;
        private TextSnapshotRange? _rightRange;

        private ITextSnapshotReader _cachedReader;
        private ITextSnapshot _cachedReaderSnapshot;


        static RapidMatchingTokenTagger()
        {
            _classificationType = new Text.Implementation.ClassificationType("MatchingToken");

            _classificationTag = new ClassificationTag(_classificationType);

            IHighlightingStyleRegistry registry = AmbientHighlightingStyleRegistry.Instance;

            // Alpha 96 of 255 makes the grey partly transparent so the brackets' own colors show
            // through; a null foreground leaves the text color alone.
            var ms = new Media.SolidColorBrush(Media.Color.FromArgb(96, 176, 176, 176));
            registry.Register(_classificationType, new HighlightingStyle(null, ms));
        }

        /// <summary>
        /// The SelectionChanged handler added here is removed in OnClosed. Update runs at once, so
        /// a bracket already at the caret is highlighted.
        /// </summary>
        public RapidMatchingTokenTagger(IEditorView view) : base("MatchingToken", new Ordering[] { new Ordering("Token", OrderPlacement.Before) }, view.SyntaxEditor.Document)
        {
            _view = view;
            _view.SelectionChanged += OnViewSelectionChanged;

            Update();
        }

        private void OnViewSelectionChanged(object sender, EditorViewSelectionEventArgs e)
        {
            // _view is set to null in OnClosed, so events that arrive after closing do nothing.
            if (_view == null) return;
            Update();
        }

        protected override void OnClosed()
        {
            if (_view != null)
            {
                _view.SelectionChanged -= OnViewSelectionChanged;
                _view = null;
            }
            base.OnClosed();
        }



        private void Update()
        {
            try
            {

                // Keeps the span from the old left bracket to the old right bracket, so the old
                // highlight can still be invalidated after the fields are cleared.
                TextSnapshotRange? leftRangeOld = null;
                if (_leftRange != null && _rightRange != null)
                {
                    leftRangeOld = new TextSnapshotRange(_leftRange.Value.Snapshot, _leftRange.Value.StartOffset, _rightRange.Value.EndOffset);
                }

                // Starts true only when a pair was shown before, so moving the caret away from a
                // bracket still clears the old highlight.
                bool changed = _leftRange != null;

                _rightRange = _leftRange = null;

                // The reader is reused while the snapshot is unchanged and recreated after an
                // edit; either way it is moved to the caret offset.
                var reader = _view.CurrentSnapshot == _cachedReaderSnapshot
                    ? _cachedReader
                    : _view.GetReader();
                {
                    reader.Offset = _view.SyntaxEditor.Caret.Offset;
                    reader.Options.InitialTokenLoadBufferLength = 50;

                    _cachedReader = reader;
                    _cachedReaderSnapshot = _view.CurrentSnapshot;
                }

                // Push saves the caret position, and Pop returns to it before the previous token
                // is checked.
                reader.BufferReader.Push();
                var tok = reader.TokenText;

                bool foundMatch = false;

                switch (tok)
                {
                    // An opening bracket after the caret takes priority over a closing one before
                    // it; with the caret between ")(", the "(" is matched.
                    case "(":
                        FindMatchingTokens(reader, (int)RapidTokens.OpenParenthesis, (int)RapidTokens.CloseParenthesis, true);
                        changed = true;
                        foundMatch = true;
                        break;
                    case "[":
                        FindMatchingTokens(reader, (int)RapidTokens.OpenSquareBrace, (int)RapidTokens.CloseSquareBrace, true);
                        changed = true;
                        foundMatch = true;
                        break;
                }
                reader.BufferReader.Pop();

                if (!foundMatch)
                {
                    // Reached only when no opening bracket sits at the caret, so a caret just
                    // after ")" or "]" matches backwards.
                    reader.GoToPreviousToken();

                    switch (reader.TokenText)
                    {
                        case ")":
                            FindMatchingTokens(reader, (int)RapidTokens.OpenParenthesis, (int)RapidTokens.CloseParenthesis, false);
                            changed = true;
                            break;
                        case "]":
                            FindMatchingTokens(reader, (int)RapidTokens.OpenSquareBrace, (int)RapidTokens.CloseSquareBrace, false);
                            changed = true;
                            break;
                    }
                }

                if (changed)
                {
                    // A new span exists only when a partner was found, because FindMatchingTokens
                    // clears both ends on failure.
                    var rangeNew = _leftRange != null
                        ? new TextSnapshotRange(_leftRange.Value.Snapshot, _leftRange.Value.StartOffset, _rightRange.Value.EndOffset) 
                        : (TextSnapshotRange?)null;

                    if (rangeNew != null && leftRangeOld != null)
                    {
                        // Overlapping old and new spans merge into one event; for example, an old
                        // span 10–20 and a new span 15–30 raise a single change for 10–30.
                        if (rangeNew.Value.OverlapsWith(leftRangeOld.Value))
                        {
                            rangeNew = new TextSnapshotRange(rangeNew.Value.Snapshot, System.Math.Min(rangeNew.Value.StartOffset, leftRangeOld.Value.StartOffset), System.Math.Max(rangeNew.Value.EndOffset, leftRangeOld.Value.EndOffset));
                            leftRangeOld = null;
                        }
                    }

                    // Non-overlapping spans raise two separate events, so both the old and the new
                    // highlight areas are redrawn.
                    if (leftRangeOld != null)
                        OnTagsChanged(new TagsChangedEventArgs(leftRangeOld.Value));

                    if (rangeNew != null)
                        OnTagsChanged(new TagsChangedEventArgs(rangeNew.Value));
                }
            }
            catch(System.Exception ex)
            {
                ApplicationLogger.LogException(ex, false);
            }
        }

        /// <summary>
        /// The bracket under the reader is stored first. If the search finds no partner, that end
        /// is cleared too, so an unmatched bracket gets no highlight. Ranges are taken on the
        /// document's current snapshot.
        /// </summary>
        private void FindMatchingTokens(ITextSnapshotReader reader, int startToken, int endToken, bool forward)
        {
            if (forward)
            {
                _leftRange = new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, reader.Token.TextRange);

                if (reader.GoToNextMatchingTokenById(startToken, endToken))
                {
                    _rightRange = new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, reader.Token.TextRange);
                }
                else _leftRange = null;
            }
            else
            {
                _rightRange = new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, reader.Token.TextRange);

                if (reader.GoToPreviousMatchingTokenById(endToken, startToken))
                {
                    _leftRange = new TextSnapshotRange(_view.SyntaxEditor.Document.CurrentSnapshot, reader.Token.TextRange);
                }
                else _rightRange = null;
            }
        }

        public override IEnumerable<TagSnapshotRange<IClassificationTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            foreach (TextSnapshotRange snapshotRange in snapshotRanges)
            {
                // A stored range is tagged only when a requested range fully contains it, and the
                // tag is rebuilt on that request's snapshot.
                if (_leftRange != null && snapshotRange.Contains(_leftRange.Value))
                {
                    yield return new TagSnapshotRange<IClassificationTag>(new TextSnapshotRange(snapshotRange.Snapshot, _leftRange.Value), _classificationTag);
                }

                if (_rightRange != null && snapshotRange.Contains(_rightRange.Value))
                {
                    yield return new TagSnapshotRange<IClassificationTag>(new TextSnapshotRange(snapshotRange.Snapshot, _rightRange.Value), _classificationTag);
                }
            }
        }
    }
}
