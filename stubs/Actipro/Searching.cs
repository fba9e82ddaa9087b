// Stand-in for the third-party code-editor control and its text framework (see README).
// Search options and results, and the text search that snapshots and documents run.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ActiproSoftware.Text.Searching;

namespace ActiproSoftware.Text.Searching
{
    public interface ISearchOptions
    {
        string FindText { get; }

        string ReplaceText { get; }

        bool MatchCase { get; }

        bool MatchWholeWord { get; }

        bool SearchUp { get; }

        ISearchPatternProvider PatternProvider { get; }
    }

    public interface ISearchPatternProvider
    {
        string Key { get; }
    }

    /// <summary>
    /// Only Normal and RegularExpression exist in this stub; the real class also offers other
    /// pattern providers, such as wildcard matching.
    /// </summary>
    public static class SearchPatternProviders
    {
        public static readonly ISearchPatternProvider Normal = new SearchPatternProvider("Normal");

        public static readonly ISearchPatternProvider RegularExpression = new SearchPatternProvider("RegularExpression");

        private sealed class SearchPatternProvider : ISearchPatternProvider
        {
            public SearchPatternProvider(string key)
            {
                Key = key;
            }

            public string Key { get; }
        }
    }

    public interface ISearchResult
    {
        TextSnapshotRange FindSnapshotRange { get; }
    }

    public interface ISearchResultSet
    {
        IList<ISearchResult> Results { get; }
    }

    internal sealed class SearchResultSet : ISearchResultSet
    {
        public IList<ISearchResult> Results { get; } = new List<ISearchResult>();
    }

    internal sealed class SearchResult : ISearchResult
    {
        public SearchResult(TextSnapshotRange range)
        {
            FindSnapshotRange = range;
        }

        public TextSnapshotRange FindSnapshotRange { get; }
    }

    internal static class TextSearch
    {
        /// <summary>
        /// The matches of the options' find text (a regular expression, or plain text, then
        /// optionally as a whole word) that lie inside one of the ranges, or anywhere without ranges.
        /// </summary>
        public static IEnumerable<Match> Find(string text, ISearchOptions options, TextRange[] ranges)
        {
            if (string.IsNullOrEmpty(options.FindText))
            {
                return Enumerable.Empty<Match>();
            }
            bool regex = options.PatternProvider == SearchPatternProviders.RegularExpression;
            string pattern = regex ? options.FindText : Regex.Escape(options.FindText);
            if (options.MatchWholeWord && !regex)
            {
                pattern = @"\b" + pattern + @"\b";
            }
            var matches = Regex.Matches(text, pattern, options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase).Cast<Match>();
            if (ranges == null || ranges.Length == 0)
            {
                return matches;
            }
            return matches.Where(m => ranges.Any(r => m.Index >= r.FirstOffset && m.Index + m.Length <= r.LastOffset));
        }

        public static ISearchResultSet Results(ITextSnapshot snapshot, IEnumerable<Match> matches)
        {
            var set = new SearchResultSet();
            foreach (var m in matches)
            {
                set.Results.Add(new SearchResult(new TextSnapshotRange(snapshot, m.Index, m.Index + m.Length)));
            }
            return set;
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation
{
    public class EditorSearchOptions : ISearchOptions
    {
        public string FindText { get; set; }

        public string ReplaceText { get; set; }

        public bool MatchCase { get; set; }

        public bool MatchWholeWord { get; set; }

        public bool SearchUp { get; set; }

        public ISearchPatternProvider PatternProvider { get; set; }

        public EditorSearchOptions Clone()
        {
            return (EditorSearchOptions)MemberwiseClone();
        }
    }
}
