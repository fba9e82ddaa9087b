// Stand-in for the third-party code-editor control and its text framework (see README).
// Character and token readers, and the lexing loop that turns a lexer's matches into tokens.
using System;
using System.Collections.Generic;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.RegularExpressions;

namespace ActiproSoftware.Text.Implementation
{
    internal sealed class TextBufferReader : ITextBufferReader
    {
        private readonly string _text;
        private readonly Stack<int> _pushedOffsets = new Stack<int>();
        private int _offset;

        public TextBufferReader(string text, int offset)
        {
            _text = text;
            Offset = offset;
        }

        public int Offset
        {
            get { return _offset; }
            set { _offset = Math.Max(0, Math.Min(value, _text.Length)); }
        }

        public bool IsAtStart
        {
            get { return _offset == 0; }
        }

        public bool IsAtEnd
        {
            get { return _offset >= _text.Length; }
        }

        public bool IsWhitespaceOnlyBeforeOnLine
        {
            get
            {
                for (int offset = _offset - 1; offset >= 0 && _text[offset] != '\n'; offset--)
                {
                    if (!char.IsWhiteSpace(_text[offset]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsWhitespaceOnlyAfterOnLine
        {
            get
            {
                for (int offset = _offset; offset < _text.Length && _text[offset] != '\n'; offset++)
                {
                    if (!char.IsWhiteSpace(_text[offset]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public char Read()
        {
            return IsAtEnd ? '\0' : _text[_offset++];
        }

        public char Peek()
        {
            return IsAtEnd ? '\0' : _text[_offset];
        }

        public char ReadReverse()
        {
            return IsAtStart ? '\0' : _text[--_offset];
        }

        public void ReadThrough(char ch)
        {
            ReadThrough(ch, int.MaxValue);
        }

        /// <summary>
        /// Reads up to and including the next <paramref name="ch"/>, reading no more than
        /// <paramref name="maxLength"/> characters.
        /// </summary>
        public void ReadThrough(char ch, int maxLength)
        {
            for (int count = 0; count < maxLength && !IsAtEnd; count++)
            {
                if (Read() == ch)
                {
                    break;
                }
            }
        }

        public string GetSubstring(int offset, int length)
        {
            return _text.Substring(offset, length);
        }

        public void Push()
        {
            _pushedOffsets.Push(_offset);
        }

        public void Pop()
        {
            _offset = _pushedOffsets.Pop();
        }
    }

    internal sealed class Token : IToken
    {
        private readonly ITextSnapshot _snapshot;

        public Token(int id, int startOffset, int endOffset, ITextSnapshot snapshot)
        {
            Id = id;
            StartOffset = startOffset;
            EndOffset = endOffset;
            _snapshot = snapshot;
        }

        public int Id { get; }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public int Length
        {
            get { return EndOffset - StartOffset; }
        }

        public TextRange TextRange
        {
            get { return new TextRange(StartOffset, EndOffset); }
        }

        public TextPositionRange PositionRange
        {
            get
            {
                return _snapshot == null
                    ? default(TextPositionRange)
                    : new TextPositionRange(_snapshot.OffsetToPosition(StartOffset), _snapshot.OffsetToPosition(EndOffset));
            }
        }
    }

    /// <summary>
    /// Runs a mergable lexer over a text. Characters the lexer does not match are gathered into
    /// tokens with id 0; with no lexer the whole text is one such token.
    /// </summary>
    internal static class Lexer
    {
        public static IEnumerable<Token> Tokenize(string text, IMergableLexer lexer, ITextSnapshot snapshot)
        {
            var reader = new TextBufferReader(text, 0);
            while (!reader.IsAtEnd)
            {
                int start = reader.Offset;
                Token token = NextToken(reader, lexer, snapshot);
                if (token.StartOffset > start)
                {
                    yield return new Token(0, start, token.StartOffset, snapshot);
                }
                if (token.Length > 0)
                {
                    yield return token;
                }
            }
        }

        /// <summary>
        /// Reads the next token the lexer matches, skipping characters it does not match; returns
        /// an empty token at the end of the text when nothing more matches.
        /// </summary>
        public static Token NextToken(ITextBufferReader reader, IMergableLexer lexer, ITextSnapshot snapshot)
        {
            // Each call starts again from the lexer's default lexical state, so a state a match
            // switches into is not carried on to the next token; the library's lexing follows
            // those state transitions from token to token, but this stub does not.
            ILexicalState state = lexer != null ? lexer.DefaultLexicalState : null;
            while (!reader.IsAtEnd)
            {
                int start = reader.Offset;
                if (lexer != null)
                {
                    MergableLexerResult result = lexer.GetNextToken(reader, state);
                    if (result != null && result.MatchType != MatchType.NoMatch && result.TokenData != null && reader.Offset > start)
                    {
                        return new Token(result.TokenData.Id, start, reader.Offset, snapshot);
                    }
                }
                reader.Offset = start + 1;
            }
            return new Token(0, reader.Offset, reader.Offset, snapshot);
        }
    }

    /// <summary>
    /// This stub only stores these two lengths and nothing here reads them; the library uses them
    /// to decide how much text to load tokens for at a time.
    /// </summary>
    internal sealed class TextSnapshotReaderOptions : ITextSnapshotReaderOptions
    {
        public int InitialTokenLoadBufferLength { get; set; }

        public int DefaultTokenLoadBufferLength { get; set; }
    }

    internal sealed class TextSnapshotReader : ITextSnapshotReader
    {
        private readonly TextSnapshot _snapshot;
        private readonly TextBufferReader _bufferReader;

        public TextSnapshotReader(TextSnapshot snapshot, int offset)
        {
            _snapshot = snapshot;
            _bufferReader = new TextBufferReader(snapshot.Text, offset);
            Options = new TextSnapshotReaderOptions();
        }

        public ITextSnapshot Snapshot
        {
            get { return _snapshot; }
        }

        public ITextBufferReader BufferReader
        {
            get { return _bufferReader; }
        }

        public ITextSnapshotReaderOptions Options { get; }

        public int Offset
        {
            get { return _bufferReader.Offset; }
            set { _bufferReader.Offset = value; }
        }

        public bool IsAtSnapshotStart
        {
            get { return Offset == 0; }
        }

        public bool IsAtSnapshotEnd
        {
            get { return Offset >= _snapshot.Length; }
        }

        public ITextSnapshotLine SnapshotLine
        {
            get { return _snapshot.Lines[_snapshot.OffsetToPosition(Offset).Line]; }
        }

        public IToken Token
        {
            get
            {
                int index = TokenIndexAt(Offset);
                return index < Tokens.Length ? Tokens[index] : null;
            }
        }

        public string TokenText
        {
            get
            {
                IToken token = Token;
                return token != null ? _snapshot.GetSubstring(token.TextRange) : null;
            }
        }

        public bool IsAtTokenStart
        {
            get
            {
                IToken token = Token;
                return token != null && token.StartOffset == Offset;
            }
        }

        private Token[] Tokens
        {
            get { return _snapshot.Tokens; }
        }

        public int GetTokenId()
        {
            IToken token = Token;
            return token != null ? token.Id : 0;
        }

        public char ReadCharacterReverse()
        {
            return _bufferReader.ReadReverse();
        }

        public bool PrevCharacterIsWhitespace()
        {
            return Offset > 0 && char.IsWhiteSpace(_snapshot.Text[Offset - 1]);
        }

        public void SkipWhitespace()
        {
            while (!IsAtSnapshotEnd && char.IsWhiteSpace(_snapshot.Text[Offset]))
            {
                Offset++;
            }
        }

        public void SkipWhitespaceBackwards()
        {
            while (PrevCharacterIsWhitespace())
            {
                Offset--;
            }
        }

        public IToken ReadToken()
        {
            IToken token = Token;
            if (token != null)
            {
                Offset = token.EndOffset;
            }
            return token;
        }

        public IToken ReadTokenReverse()
        {
            IToken token = PeekTokenReverse();
            if (token != null)
            {
                Offset = token.StartOffset;
            }
            return token;
        }

        public IToken PeekTokenReverse()
        {
            return Offset > 0 ? Tokens[TokenIndexAt(Offset - 1)] : null;
        }

        public bool GoToNextToken()
        {
            int index = TokenIndexAt(Offset) + 1;
            if (index < Tokens.Length)
            {
                Offset = Tokens[index].StartOffset;
                return true;
            }
            Offset = _snapshot.Length;
            return false;
        }

        public bool GoToPreviousToken()
        {
            int index = TokenIndexAt(Offset) - 1;
            if (index >= 0)
            {
                Offset = Tokens[index].StartOffset;
                return true;
            }
            return false;
        }

        public bool GoToCurrentTokenStart()
        {
            IToken token = Token;
            if (token == null)
            {
                return false;
            }
            Offset = token.StartOffset;
            return true;
        }

        public bool GoToNextTokenWithId(params int[] tokenIds)
        {
            while (GoToNextToken())
            {
                if (Array.IndexOf(tokenIds, Token.Id) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public bool GoToPreviousTokenWithId(params int[] tokenIds)
        {
            int start = Offset;
            while (GoToPreviousToken())
            {
                if (Array.IndexOf(tokenIds, Token.Id) >= 0)
                {
                    return true;
                }
            }
            Offset = start;
            return false;
        }

        /// <summary>
        /// From an opening token, moves to the closing token that pairs with it, counting nested
        /// pairs; stays put when there is none.
        /// </summary>
        public bool GoToNextMatchingTokenById(int openTokenId, int closeTokenId)
        {
            int start = Offset;
            int depth = 1;
            while (GoToNextToken())
            {
                int id = Token.Id;
                if (id == openTokenId)
                {
                    depth++;
                }
                else if (id == closeTokenId && --depth == 0)
                {
                    return true;
                }
            }
            Offset = start;
            return false;
        }

        public bool GoToPreviousMatchingTokenById(int closeTokenId, int openTokenId)
        {
            int start = Offset;
            int depth = 1;
            while (GoToPreviousToken())
            {
                int id = Token.Id;
                if (id == closeTokenId)
                {
                    depth++;
                }
                else if (id == openTokenId && --depth == 0)
                {
                    return true;
                }
            }
            Offset = start;
            return false;
        }

        public bool GoToCurrentSnapshotLineStart()
        {
            Offset = SnapshotLine.StartOffset;
            return true;
        }

        public bool GoToPreviousSnapshotLineEnd()
        {
            int index = SnapshotLine.Index;
            if (index == 0)
            {
                return false;
            }
            Offset = _snapshot.Lines[index - 1].EndOffset;
            return true;
        }

        // The index of the token holding the offset, or the token count at the end of the text.
        private int TokenIndexAt(int offset)
        {
            Token[] tokens = Tokens;
            int low = 0;
            int high = tokens.Length;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (tokens[middle].EndOffset <= offset)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            return low;
        }
    }
}
