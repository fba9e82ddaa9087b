/*
 * Gives CFG type lines the CFG classification, with this tagger ordered before the token tagger.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RobotStudio.UI.Rapid
{
    class CfgTypeTagger : TaggerBase<IClassificationTag>
    {
        public CfgTypeTagger(ICodeDocument doc)
            : base("CfgTypeTagger", new Ordering[] { new Ordering("Token", OrderPlacement.Before) }, doc, true)
        { }

        public override IEnumerable<TagSnapshotRange<IClassificationTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            foreach (var rng in snapshotRanges)
            {
                // Matches whole lines holding a word and an optional "= word" followed by a single
                // trailing colon, e.g. "EIO_SIGNAL:" or "X = Y:"; a header such as "EIO:CFG_1.0::"
                // fails because more text follows its first colon.
                var matches = Regex.Matches(rng.Text, @"^\s*\b\w+(\s*=\s*\w+)?:\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                foreach (Match match in matches)
                {
                    var tag = new ClassificationTag(CfgClassificationTypeProvider.Type);
                    // Match offsets are relative to the range text, so the range's start offset is
                    // added.
                    yield return new TagSnapshotRange<IClassificationTag>(TextSnapshotRange.FromSpan(rng.Snapshot, rng.StartOffset + match.Index, match.Length), tag);
                }
            }
        }
    }
}
