// Stand-in for the third-party code-editor control and its text framework (see README).
// The LL-parser grammar engine: grammars keep the productions built on them, and a parser
// matches its grammar's root by recursive descent, trying alternatives in order, and builds the
// syntax tree the productions' tree builders describe.
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing.Implementation;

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

        // a + b + c is one sequence of three terms, and a | b | c one choice of three.
        public static Term operator +(Term first, Term second)
        {
            return new Term("Sequence", Join("Sequence", first, second));
        }

        public static Term operator |(Term first, Term second)
        {
            return new Term("Alternation", Join("Alternation", first, second));
        }

        private static object[] Join(string kind, Term first, Term second)
        {
            return (first.Kind == kind ? first.Parts : new object[] { first }).Concat(new object[] { second }).ToArray();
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
        /// The nodes the given number of levels below the children of the node the labelled term
        /// built: for 1, the children of each of its children, in order.
        /// </summary>
        protected IAstNodeBuilder AstChildrenFrom(string label, int depth)
        {
            return new AstNodeBuilder("AstChildrenFrom", label, depth);
        }

        internal sealed class AstNodeBuilder : IAstNodeBuilder
        {
            public AstNodeBuilder(string kind, params object[] arguments)
            {
                Kind = kind;
                Arguments = arguments;
            }

            public string Kind { get; }

            public object[] Arguments { get; }

            /// <summary>
            /// The nodes this builder makes from the nodes under the production's labels. A node
            /// made by Ast spans the given offsets, or else its children.
            /// </summary>
            public IEnumerable<IAstNode> Build(Dictionary<string, IAstNode> labels, int? start, int? end)
            {
                if (Kind == "Ast")
                {
                    var children = ((IAstNodeBuilder[])Arguments[1]).Cast<AstNodeBuilder>().SelectMany(b => b.Build(labels, null, null)).ToList();
                    return new[] { new AstNode((string)Arguments[0], start ?? children.Min(c => c?.StartOffset), end ?? children.Max(c => c?.EndOffset), children) };
                }
                IAstNode labelled;
                labels.TryGetValue((string)Arguments[0], out labelled);
                if (Kind == "AstFrom")
                {
                    return new[] { labelled };
                }
                if (Kind == "AstChildFrom")
                {
                    return new[] { labelled?.Children.FirstOrDefault() };
                }
                var nodes = labelled == null ? Enumerable.Empty<IAstNode>() : labelled.Children;
                for (int depth = Arguments.Length > 1 ? (int)Arguments[1] : 0; depth > 0; depth--)
                {
                    nodes = nodes.SelectMany(n => n.Children);
                }
                return nodes;
            }
        }
    }

    /// <summary>
    /// A syntax tree node: a token's text, a node a tree builder made, or the node of a sequence,
    /// choice or repetition, which holds the nodes of what it matched.
    /// </summary>
    internal sealed class AstNode : IAstNode
    {
        public AstNode(string value, int? startOffset, int? endOffset, IEnumerable<IAstNode> children)
        {
            Value = value;
            StartOffset = startOffset;
            EndOffset = endOffset;
            Children = children.ToList();
        }

        public string Value { get; }

        public IList<IAstNode> Children { get; }

        public bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        public int? StartOffset { get; }

        public int? EndOffset { get; }

        public int Length
        {
            get { return (EndOffset - StartOffset) ?? 0; }
        }
    }

    public class LLParseData : ILLParseData
    {
        public IAstNode Ast { get; set; }

        public ITextSnapshot Snapshot { get; set; }

        public IEnumerable<IParseError> Errors { get; set; } = Enumerable.Empty<IParseError>();
    }

    /// <summary>
    /// A parser for a grammar: it reads the snapshot's tokens through its token reader, matches
    /// them against the grammar's root and hands the tree and the errors to CreateParseData.
    /// </summary>
    public abstract class LLParserBase : IParser
    {
        protected LLParserBase(Grammar grammar)
        {
            Grammar = grammar;
        }

        public Grammar Grammar { get; }

        public abstract ITokenReader CreateTokenReader(ITextBufferReader reader);

        public IParseData Parse(IParseRequest request)
        {
            var reader = (MergableTokenReader)CreateTokenReader(new TextBufferReader(request.Snapshot.Text, 0));
            return CreateParseData(request, new LLMatcher(request.Snapshot, reader).Run(Grammar.Root));
        }

        protected virtual IParseData CreateParseData(IParseRequest request, IParserState state)
        {
            var parserState = (LLParserState)state;
            return new LLParseData { Ast = parserState.Ast, Snapshot = request.Snapshot, Errors = parserState.ParseErrors };
        }
    }

    internal sealed class LLParserState : IParserState
    {
        public IAstNode Ast { get; set; }

        public IEnumerable<IParseError> ParseErrors { get; set; }
    }

    /// <summary>
    /// Matches terms against a token list by recursive descent. Alternatives are tried in order
    /// and the first that matches is taken; repetitions take all that match; a term that fails
    /// gives back the tokens it read. Past the last token comes the end of the document, id -1.
    /// </summary>
    internal sealed class LLMatcher
    {
        private readonly ITextSnapshot _snapshot;
        private readonly List<IToken> _tokens = new List<IToken>();
        private readonly List<string> _expected = new List<string>();
        private int _errorIndex;

        public LLMatcher(ITextSnapshot snapshot, MergableTokenReader reader)
        {
            _snapshot = snapshot;
            IToken token;
            while ((token = reader.ReadToken()).EndOffset > token.StartOffset)
            {
                _tokens.Add(token);
            }
            _tokens.Add(new Token(-1, token.StartOffset, token.StartOffset, null));
        }

        /// <summary>
        /// Matches the root. Where the text does not match, the error names the terminals expected
        /// at the furthest token reached, and the tree holds the root's terms matched before the
        /// first that failed (none when the first failed).
        /// </summary>
        public LLParserState Run(NonTerminal root)
        {
            int index = 0;
            IAstNode ast;
            if (Match(root, ref index, null, out ast))
            {
                return new LLParserState { Ast = ast, ParseErrors = Enumerable.Empty<IParseError>() };
            }
            var labels = new Dictionary<string, IAstNode>();
            ast = null;
            index = 0;
            foreach (Term term in ((Term)root.Production.Parts[0]).Parts)
            {
                IAstNode node;
                if (!Match(term, ref index, labels, out node))
                {
                    break;
                }
            }
            if (index > 0)
            {
                ast = ((Grammar.AstNodeBuilder)root.Production.Parts[1]).Build(labels, TokenAt(0).StartOffset, TokenAt(index - 1).EndOffset).First();
            }
            IToken token = TokenAt(_errorIndex);
            var range = new TextPositionRange(_snapshot.OffsetToPosition(token.StartOffset), _snapshot.OffsetToPosition(token.EndOffset));
            var error = new ParseError("Expected " + string.Join(" or ", _expected.Distinct()), range);
            return new LLParserState { Ast = ast, ParseErrors = new IParseError[] { error } };
        }

        private IToken TokenAt(int index)
        {
            return _tokens[Math.Min(index, _tokens.Count - 1)];
        }

        private bool Match(Term term, ref int index, Dictionary<string, IAstNode> labels, out IAstNode node)
        {
            int start = index;
            var nodes = new List<IAstNode>();
            IAstNode part;
            node = null;
            switch (term.Kind)
            {
                case "Terminal":
                    IToken token = TokenAt(index);
                    if (token.Id != ((Terminal)term).TokenId)
                    {
                        Expect(index, ((Terminal)term).ErrorAlias);
                        return false;
                    }
                    index++;
                    node = new AstNode(_snapshot.GetSubstring(token.StartOffset, token.EndOffset - token.StartOffset), token.StartOffset, token.EndOffset, nodes);
                    return true;
                case "NonTerminal":
                    return Match(((NonTerminal)term).Production, ref index, new Dictionary<string, IAstNode>(), out node);
                case "Label":
                    if (!Match((Term)term.Parts[0], ref index, labels, out node))
                    {
                        return false;
                    }
                    labels[(string)term.Parts[1]] = node;
                    return true;
                case "Optional":
                    Match((Term)term.Parts[0], ref index, labels, out node);
                    return true;
                case "Ast":
                    var scope = new Dictionary<string, IAstNode>();
                    if (!Match((Term)term.Parts[0], ref index, scope, out node))
                    {
                        return false;
                    }
                    node = ((Grammar.AstNodeBuilder)term.Parts[1]).Build(scope, Start(start, index), End(start, index)).FirstOrDefault();
                    return true;
                case "Alternation":
                    foreach (Term alternative in term.Parts)
                    {
                        if (Match(alternative, ref index, labels, out part))
                        {
                            nodes.Add(part);
                            break;
                        }
                    }
                    if (nodes.Count == 0)
                    {
                        return false;
                    }
                    break;
                case "Sequence":
                    foreach (Term item in term.Parts)
                    {
                        if (!Match(item, ref index, labels, out part))
                        {
                            index = start;
                            return false;
                        }
                        nodes.Add(part);
                    }
                    break;
                default:
                    while (Match((Term)term.Parts[0], ref index, labels, out part))
                    {
                        nodes.Add(part);
                    }
                    if (term.Kind == "OneOrMore" && nodes.Count == 0)
                    {
                        return false;
                    }
                    break;
            }
            node = new AstNode("", Start(start, index), End(start, index), nodes.Where(n => n != null));
            return true;
        }

        private int? Start(int start, int end)
        {
            return end > start ? TokenAt(start).StartOffset : (int?)null;
        }

        private int? End(int start, int end)
        {
            return end > start ? TokenAt(end - 1).EndOffset : (int?)null;
        }

        private void Expect(int index, string alias)
        {
            if (index > _errorIndex)
            {
                _errorIndex = index;
                _expected.Clear();
            }
            if (index == _errorIndex)
            {
                _expected.Add(alias);
            }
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

        internal IToken ReadToken()
        {
            return GetNextToken();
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
