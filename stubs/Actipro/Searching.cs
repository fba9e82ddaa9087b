// Stand-in for the third-party code-editor control and its text framework (see README).
// Search options and results. The stand-in keeps the options and finds nothing.
using System.Collections.Generic;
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
