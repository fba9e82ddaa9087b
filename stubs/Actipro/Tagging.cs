// Stand-in for the third-party code-editor control and its text framework (see README).
// Tags and taggers. Taggers keep what they are given; the token tag aggregator reads the tokens
// of the document's lexer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text.Tagging
{
    public interface ITag
    {
    }

    public interface IClassificationTag : ITag
    {
        IClassificationType ClassificationType { get; }
    }

    public interface ITokenTag : ITag
    {
        IToken Token { get; }
    }

    public interface ITagger<T> where T : ITag
    {
        event EventHandler<TagsChangedEventArgs> TagsChanged;

        IEnumerable<TagSnapshotRange<T>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter);
    }

    public interface ITagAggregator<T> where T : ITag
    {
        IEnumerable<TagSnapshotRange<T>> GetTags(IEnumerable<TextSnapshotRange> snapshotRanges);
    }

    public interface ICodeDocumentTaggerProvider
    {
        ITagger<T> GetTagger<T>(ICodeDocument document) where T : ITag;
    }

    public class TagSnapshotRange<T> where T : ITag
    {
        public TagSnapshotRange(TextSnapshotRange snapshotRange, T tag)
        {
            SnapshotRange = snapshotRange;
            Tag = tag;
        }

        public TextSnapshotRange SnapshotRange { get; }

        public T Tag { get; }
    }

    public class TagsChangedEventArgs : EventArgs
    {
        public TagsChangedEventArgs(TextSnapshotRange snapshotRange)
        {
            SnapshotRange = snapshotRange;
        }

        public TextSnapshotRange SnapshotRange { get; }
    }

    /// <summary>
    /// Ranges of one snapshot, sorted, with overlapping ranges joined.
    /// </summary>
    public class NormalizedTextSnapshotRangeCollection : ReadOnlyCollection<TextSnapshotRange>
    {
        public NormalizedTextSnapshotRangeCollection(IEnumerable<TextSnapshotRange> snapshotRanges)
            : base(Normalize(snapshotRanges))
        {
        }

        private static IList<TextSnapshotRange> Normalize(IEnumerable<TextSnapshotRange> snapshotRanges)
        {
            var result = new List<TextSnapshotRange>();
            foreach (TextSnapshotRange range in snapshotRanges.OrderBy(r => r.TextRange.FirstOffset))
            {
                TextSnapshotRange last = result.Count > 0 ? result[result.Count - 1] : default(TextSnapshotRange);
                if (result.Count > 0 && range.TextRange.FirstOffset <= last.TextRange.LastOffset)
                {
                    result[result.Count - 1] = new TextSnapshotRange(last.Snapshot, last.TextRange.FirstOffset, Math.Max(last.TextRange.LastOffset, range.TextRange.LastOffset));
                }
                else
                {
                    result.Add(new TextSnapshotRange(range.Snapshot, range.TextRange.FirstOffset, range.TextRange.LastOffset));
                }
            }
            return result;
        }
    }
}

namespace ActiproSoftware.Text.Tagging.Implementation
{
    public abstract class TaggerBase<T> : ITagger<T> where T : ITag
    {
        protected TaggerBase(string key, IEnumerable<Ordering> orderings, ICodeDocument document)
            : this(key, orderings, document, false)
        {
        }

        protected TaggerBase(string key, IEnumerable<Ordering> orderings, ICodeDocument document, bool isForLanguage)
        {
            Key = key;
            Orderings = orderings;
            Document = document;
        }

        public string Key { get; }

        public IEnumerable<Ordering> Orderings { get; }

        public ICodeDocument Document { get; }

        public event EventHandler<TagsChangedEventArgs> TagsChanged;

        public abstract IEnumerable<TagSnapshotRange<T>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter);

        protected virtual void OnTagsChanged(TagsChangedEventArgs e)
        {
            TagsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Called when the tagger is closed; the stand-in never closes taggers by itself.
        /// </summary>
        protected virtual void OnClosed()
        {
        }
    }

    public class ClassificationTag : IClassificationTag
    {
        public ClassificationTag(IClassificationType classificationType)
        {
            ClassificationType = classificationType;
        }

        public IClassificationType ClassificationType { get; }
    }

    /// <summary>
    /// Classifies the tokens of a document; the stand-in yields no tags.
    /// </summary>
    public abstract class TokenTagger : TaggerBase<ITokenTag>
    {
        protected TokenTagger(ICodeDocument document)
            : base("Token", null, document, true)
        {
        }

        public virtual IClassificationType ClassifyToken(IToken token)
        {
            return null;
        }

        public override IEnumerable<TagSnapshotRange<ITokenTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            return Enumerable.Empty<TagSnapshotRange<ITokenTag>>();
        }
    }

    /// <summary>
    /// Tags parse errors; the stand-in yields no tags.
    /// </summary>
    public class ParseErrorTagger : TaggerBase<ITag>
    {
        public ParseErrorTagger(ICodeDocument document)
            : base("ParseError", null, document, true)
        {
        }

        public override IEnumerable<TagSnapshotRange<ITag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
        {
            return Enumerable.Empty<TagSnapshotRange<ITag>>();
        }
    }

    public abstract class TaggerProviderBase<T>
    {
    }

    /// <summary>
    /// Names the tagger type that documents of a language get; kept only.
    /// </summary>
    public class CodeDocumentTaggerProvider<T>
    {
        public CodeDocumentTaggerProvider()
            : this(typeof(T))
        {
        }

        public CodeDocumentTaggerProvider(Type taggerType)
        {
            // The type is only stored, and no tagger is ever made from it, whereas the library's
            // provider creates a tagger of this type for each document that uses the language.
            TaggerType = taggerType;
        }

        public Type TaggerType { get; }
    }

    internal sealed class TokenTag : ITokenTag
    {
        public TokenTag(IToken token)
        {
            Token = token;
        }

        public IToken Token { get; }
    }

    /// <summary>
    /// Gathers tags over a document. Token tags are the tokens the lexer of the document's
    /// language yields; other tags are none.
    /// </summary>
    internal sealed class TagAggregator<T> : ITagAggregator<T> where T : ITag
    {
        private readonly CodeDocument _document;

        public TagAggregator(CodeDocument document)
        {
            _document = document;
        }

        public IEnumerable<TagSnapshotRange<T>> GetTags(IEnumerable<TextSnapshotRange> snapshotRanges)
        {
            var result = new List<TagSnapshotRange<T>>();
            // Any tag type other than ITokenTag gives an empty list here, unlike the library's
            // aggregator, which gathers the tags of every tagger the document's tagger providers
            // create for that tag type.
            if (typeof(T) != typeof(ITokenTag))
            {
                return result;
            }
            foreach (TextSnapshotRange range in snapshotRanges)
            {
                var snapshot = (TextSnapshot)range.Snapshot;
                foreach (Token token in snapshot.Tokens)
                {
                    if (token.EndOffset > range.TextRange.FirstOffset && token.StartOffset < range.TextRange.LastOffset)
                    {
                        result.Add(new TagSnapshotRange<T>(new TextSnapshotRange(snapshot, token.TextRange), (T)(object)new TokenTag(token)));
                    }
                }
            }
            return result;
        }
    }
}
