using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    // Highlights system module variables and routines used in Rapid code
    class RapidSemanticTagger : TaggerBase<IClassificationTag>
    {
        /// <summary>
        /// Aggregates the document's token tags so identifier tokens can be found without
        /// re-lexing; the tagger runs after the "Token" tagger for this reason.
        /// </summary>
        private ITagAggregator<ITokenTag> _tokenTagAggregator;
        private RapidDomDocument _domDoc;

        public RapidSemanticTagger(ICodeDocument doc)
            : base("RapidSemanticTagger", new Ordering[] { new Ordering("Token", OrderPlacement.First) }, doc, true)
        {
            _tokenTagAggregator = doc.CreateTagAggregator<ITokenTag>();
            doc.ParseDataChanged += Doc_ParseDataChanged;

            //we are on GUI thread, start this up async to prevent warning about not on UI thread
            InitAsync();
        }

        /// <summary>
        /// Async void, so any exception must be caught here; nothing awaits this method.
        /// </summary>
        private async void InitAsync()
        {
            try
            {
                // We only use this tagger for .modules
                var taskContext = Document.RapidTaskContext();
                // Documents outside a RAPID task context never get an initial refresh.
                if (taskContext == null)
                    return;

                // Parse Data : wait for initial tag
                await Document.WaitForCurrentParseData();

                // Forces a full repaint once the first parse is available, since GetTags yields
                // nothing until a DOM exists.
                OnTagsChanged(new TagsChangedEventArgs(new TextSnapshotRange(Document.CurrentSnapshot, Document.CurrentSnapshot.TextRange)));
            }
            catch (System.Exception ex)
            {
                //handling exceptions in async code not caught by normal code
                ApplicationLogger.LogException(ex);
            }
        }

        public override IEnumerable<TagSnapshotRange<IClassificationTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            RapidParseData apd = (RapidParseData)Document.ParseData;
            // A DOM built from text with syntax errors is ignored, so positions are only taken
            // from an error-free parse.
            RapidDomDocument domDoc = (apd != null && !apd.SyntaxErrors.Any()) ? apd.DomDocument : null;
            // Keeps the last good DOM, so highlights survive while the user is typing invalid
            // code.
            if (domDoc != null) _domDoc = domDoc;

            // no Dom but we have tags before, use cached
            if (_domDoc == null)
                yield break;

            foreach (TextSnapshotRange r in snapshotRanges)
            {
                if (r.IsZeroLength) continue;

                // Iterate through the identifier tokens in the range
                var tagSnapshotRanges = _tokenTagAggregator.GetTags(new[] { r });
                if (tagSnapshotRanges == null)
                    continue;

                foreach (var tagSnapshotRange in tagSnapshotRanges)
                {
                    // Only identifier tokens can map to symbols; keywords and literals are
                    // skipped.
                    if (tagSnapshotRange.Tag.Token == null || tagSnapshotRange.Tag.Token.Id != (int)RapidToken.Identifier)
                        continue;

                    // convert to dom snapshot range
                    TextSnapshotRange snapshotRange = tagSnapshotRange.SnapshotRange.TranslateTo(_domDoc.Snapshot);

                    // Is there a single symbol defined at the position?
                    RapidSymbol symbol;
                    // The map is keyed by start offset in the DOM snapshot, so the token range
                    // must be translated first or offsets shift after edits.
                    if (_domDoc.IdentifierSymbolMap.TryGetValue(snapshotRange.StartOffset, out symbol))
                    {
                        // Is the symbol installed or defined in a system module?
                        RapidUrl moduleUrl = symbol.Url;
                        // Installed symbols have URLs with fewer than four parts; symbols from
                        // BASE or "#SYS" count as system too. The BASE check ignores case, the
                        // "#SYS" check does not.
                        if (moduleUrl.Parts.Count < 4 || string.Equals("BASE", moduleUrl.ModuleName, StringComparison.OrdinalIgnoreCase) || moduleUrl.ModuleName == "#SYS")
                        {
                            // Highlight the variable
                            var tag = new ClassificationTag(RapidClassificationTypeProvider.InstalledIdentifier);
                            // The tag uses the range in the requested snapshot, not the translated
                            // DOM range.
                            yield return new TagSnapshotRange<IClassificationTag>(
                                new TextSnapshotRange(r.Snapshot, tagSnapshotRange.SnapshotRange),
                                tag);
                        }
                    }
                }
            }
        }

        private void Doc_ParseDataChanged(object sender, ActiproSoftware.Text.Parsing.ParseDataPropertyChangedEventArgs e)
        {
            RapidParseData rapidParseData = e.NewValue as RapidParseData;
            // Mirrors GetTags: a parse with errors or no DOM triggers no refresh, and the cached
            // DOM stays.
            if (rapidParseData == null || rapidParseData.DomDocument == null || rapidParseData.SyntaxErrors.Any()) return;

            // Invalidate the whole buffer
            ITextSnapshot snapshot = rapidParseData.Snapshot;
            OnTagsChanged(new TagsChangedEventArgs(new TextSnapshotRange(snapshot, snapshot.TextRange)));
        }
    }
}
