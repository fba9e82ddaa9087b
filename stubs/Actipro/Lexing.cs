// Stand-in for the third-party code-editor control and its text framework (see README).
// Tokens, lexers and lexical states.
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.RegularExpressions;

namespace ActiproSoftware.Text.Lexing
{
    public interface IToken
    {
        int Id { get; }

        int StartOffset { get; }

        int EndOffset { get; }

        TextRange TextRange { get; }

        TextPositionRange PositionRange { get; }
    }

    /// <summary>
    /// A lexer registered on a language. Snapshot readers take their tokens from it when it is an
    /// <see cref="IMergableLexer"/>.
    /// </summary>
    public interface ILexer
    {
    }

    public interface IMergableLexer : ILexer
    {
        ILexicalState DefaultLexicalState { get; }

        /// <summary>
        /// Reads one token from the reader's offset; on no match the reader may be left anywhere.
        /// </summary>
        MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState);
    }

    public interface ILexicalState
    {
        int Id { get; }

        string Key { get; }
    }

    public interface ILexicalStateTransition
    {
    }
}

namespace ActiproSoftware.Text.Lexing.Implementation
{
    public abstract class MergableLexerBase : IMergableLexer
    {
        public ILexicalState DefaultLexicalState
        {
            get { return DefaultLexicalStateCore; }
        }

        protected ILexicalState DefaultLexicalStateCore { get; set; }

        public abstract MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState);

        public virtual IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
        {
            return Enumerable.Empty<ILexicalStateTransition>();
        }
    }

    public class MergableLexerResult
    {
        public static readonly MergableLexerResult NoMatch = new MergableLexerResult(MatchType.NoMatch, null);

        public MergableLexerResult(MatchType matchType, LexicalStateTokenData tokenData)
        {
            MatchType = matchType;
            TokenData = tokenData;
        }

        public MatchType MatchType { get; }

        public LexicalStateTokenData TokenData { get; }
    }

    public class LexicalStateTokenData
    {
        public LexicalStateTokenData(ILexicalState lexicalState, int id)
        {
            LexicalState = lexicalState;
            Id = id;
        }

        public ILexicalState LexicalState { get; }

        public int Id { get; }
    }

    public class ProgrammaticLexicalState : ILexicalState
    {
        public ProgrammaticLexicalState(int id, string key)
        {
            Id = id;
            Key = key;
        }

        public int Id { get; }

        public string Key { get; }
    }

    public class LexicalStateCollection : List<ILexicalState>
    {
        public LexicalStateCollection(ILexer lexer)
        {
        }

        /// <summary>
        /// Always gives no transitions in this stub, whatever states were added, whereas the real
        /// collection gathers the transitions of its lexical states; the constructor also drops its
        /// lexer argument.
        /// </summary>
        public IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
        {
            return Enumerable.Empty<ILexicalStateTransition>();
        }
    }
}

namespace ActiproSoftware.Text.RegularExpressions
{
    public enum MatchType
    {
        NoMatch,
        Complete
    }
}
