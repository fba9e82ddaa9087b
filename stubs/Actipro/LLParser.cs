// Stand-in for the third-party code-editor control and its text framework (see README).
// The LL-parser grammar engine: grammars keep the productions built on them; nothing parses.
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;

namespace ActiproSoftware.Text.Parsing.LLParser
{
    /// <summary>
    /// Tells how a production builds its syntax tree node.
    /// </summary>
    public interface IAstNodeBuilder
    {
    }
}

namespace ActiproSoftware.Text.Parsing.LLParser.Implementation
{
    /// <summary>
    /// A piece of a production: a terminal, a non-terminal, or terms combined with the
    /// operators (+ for a sequence, | for alternatives, &gt; for the tree a match builds).
    /// </summary>
    public class Term
    {
        internal Term(string kind, params object[] parts)
        {
            Kind = kind;
            Parts = parts;
        }

        internal string Kind { get; }

        internal object[] Parts { get; }

        /// <summary>
        /// This term under a label, by which the tree builders refer to what it matched.
        /// </summary>
        public Term this[string label]
        {
            get { return SetLabel(label); }
        }

        public Term SetLabel(string label)
        {
            return new Term("Label", this, label);
        }

        public Term Optional()
        {
            return new Term("Optional", this);
        }

        public Term ZeroOrMore()
        {
            return new Term("ZeroOrMore", this);
        }

        public Term OneOrMore()
        {
            return new Term("OneOrMore", this);
        }

        public static Term operator +(Term first, Term second)
        {
            return new Term("Sequence", first, second);
        }

        public static Term operator |(Term first, Term second)
        {
            return new Term("Alternation", first, second);
        }

        public static Term operator >(Term term, IAstNodeBuilder builder)
        {
            return new Term("Ast", term, builder);
        }

        // C# wants the pair of > declared; a tree builder only ever follows its term.
        public static Term operator <(Term term, IAstNodeBuilder builder)
        {
            throw new NotSupportedException();
        }
    }

    public class Terminal : Term
    {
        public Terminal(int tokenId)
            : base("Terminal")
        {
            TokenId = tokenId;
        }

        public int TokenId { get; }

        public string ErrorAlias { get; set; }

        public Term ToTerm()
        {
            return this;
        }
    }

    public class NonTerminal : Term
    {
        public NonTerminal(string key)
            : base("NonTerminal")
        {
            Key = key;
        }

        public string Key { get; }

        public string ErrorAlias { get; set; }

        public Term Production { get; set; }
    }

    public class Grammar
    {
        public Grammar(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public NonTerminal Root { get; set; }

        /// <summary>
        /// A node with the given value, whose children the given builders make.
        /// </summary>
        protected IAstNodeBuilder Ast(string value, params IAstNodeBuilder[] childBuilders)
        {
            return new AstNodeBuilder("Ast", value, childBuilders);
        }

        /// <summary>
        /// The node the labelled term built.
        /// </summary>
        protected IAstNodeBuilder AstFrom(string label)
        {
            return new AstNodeBuilder("AstFrom", label);
        }

        /// <summary>
        /// The single child of the node the labelled term built.
        /// </summary>
        protected IAstNodeBuilder AstChildFrom(string label)
        {
            return new AstNodeBuilder("AstChildFrom", label);
        }

        /// <summary>
        /// The children of the node the labelled term built.
        /// </summary>
        protected IAstNodeBuilder AstChildrenFrom(string label)
        {
            return new AstNodeBuilder("AstChildrenFrom", label);
        }

        /// <summary>
        /// The children of the node the labelled term built, from the given child index on.
        /// </summary>
        protected IAstNodeBuilder AstChildrenFrom(string label, int startIndex)
        {
            return new AstNodeBuilder("AstChildrenFrom", label, startIndex);
        }

        private sealed class AstNodeBuilder : IAstNodeBuilder
        {
            public AstNodeBuilder(string kind, params object[] arguments)
            {
                Kind = kind;
                Arguments = arguments;
            }

            public string Kind { get; }

            public object[] Arguments { get; }
        }
    }

    public class LLParseData : ILLParseData
    {
        public IAstNode Ast { get; set; }

        public ITextSnapshot Snapshot { get; set; }

        public IEnumerable<IParseError> Errors { get; set; } = Enumerable.Empty<IParseError>();
    }

    /// <summary>
    /// A parser for a grammar. The stand-in's dispatcher runs no parse, so these are only kept.
    /// </summary>
    public abstract class LLParserBase : IParser
    {
        protected LLParserBase(Grammar grammar)
        {
            Grammar = grammar;
        }

        public Grammar Grammar { get; }

        public abstract ITokenReader CreateTokenReader(ITextBufferReader reader);

        protected virtual IParseData CreateParseData(IParseRequest request, IParserState state)
        {
            return new LLParseData();
        }
    }

    /// <summary>
    /// Reads tokens from a mergable lexer run over a buffer reader; characters the lexer does not
    /// match come as tokens with id 0.
    /// </summary>
    public class MergableTokenReader : ITokenReader
    {
        private readonly ITextBufferReader _reader;
        private readonly IMergableLexer _lexer;
        private IToken _pending;

        public MergableTokenReader(ITextBufferReader reader, IMergableLexer lexer)
        {
            _reader = reader;
            _lexer = lexer;
        }

        public bool IsAtEnd
        {
            get { return _pending == null && _reader.IsAtEnd; }
        }

        /// <summary>
        /// The next token; at the end of the text, an empty token with id 0.
        /// </summary>
        protected virtual IToken GetNextToken()
        {
            if (_pending != null)
            {
                IToken pending = _pending;
                _pending = null;
                return pending;
            }
            int start = _reader.Offset;
            Token token = Lexer.NextToken(_reader, _lexer, null);
            if (token.StartOffset > start)
            {
                if (token.Length > 0)
                {
                    _pending = token;
                }
                return new Token(0, start, token.StartOffset, null);
            }
            return token;
        }
    }
}
