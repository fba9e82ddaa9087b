/*
 * Splits CFG configuration text into tokens for the editor's mergable lexing and for CfgParser.
 * One default lexical state is used. Each GetNextToken call first tries to take a whole line
 * ending in "::" as a header. Otherwise it reads one character and dispatches on it to the
 * identifier, whitespace, number, string, comment or punctuation path. A character that starts no
 * token is put back and reported as no match, and keywords are looked up upper-cased in a table
 * the constructor fills.
 */
using System;
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.RegularExpressions;

namespace RobotStudio.UI.Rapid
{
    public class CfgLexer : MergableLexerBase
    {
        private LexicalStateCollection _lexicalStates;
        /// <summary>
        /// Maps upper-cased keyword text to its token id; ParseIdentifierOrKeyword looks every
        /// identifier up here.
        /// </summary>
        private Dictionary<string, int> _keywords = new Dictionary<string, int>();

        public CfgLexer()
        {
            _keywords.Add("END_OF_TYPE", CfgTokenId.KeywordEndOfType);
            _lexicalStates = new LexicalStateCollection(this);
            // The lexer has a single state, id 1, which becomes the default, so every token is
            // lexed in it.
            _lexicalStates.Add(new ProgrammaticLexicalState(1, "Default"));
            this.DefaultLexicalStateCore = _lexicalStates[0];
        }

        public override IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
        {
            return _lexicalStates.GetAllLexicalStateTransitions();
        }

        public override MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState)
        {
            // A header can only start at the first non-whitespace character of a line
            if (reader.IsWhitespaceOnlyBeforeOnLine)
            {
                // pos marks the line's first non-whitespace character, so the reader can be put
                // back here when the line is not a header.
                int pos = reader.Offset;
                reader.ReadThrough('\n', 40);

                string lineStr = reader.GetSubstring(pos, reader.Offset - pos);
                // Stepping back one character leaves the line feed just read outside the header
                // token, so for a line ending "::\n" the line feed is lexed next as a
                // LineTerminator; TrimEnd below lets trailing spaces and the line feed follow the
                // "::".
                reader.ReadReverse();
                // the line must end with ::
                if(lineStr.TrimEnd().EndsWith("::"))
                {
                    return new MergableLexerResult(MatchType.Complete, new LexicalStateTokenData(lexicalState, CfgTokenId.Header));
                }
                // reset the reader to the current place
                reader.Offset = pos;
            }

            // Invalid (0) means nothing was recognised, and it decides between a match and NoMatch
            // at the end.
            int tokenID = CfgTokenId.Invalid;

            var ch = reader.Read();
            if (Char.IsLetter(ch))
            {
                tokenID = ParseIdentifierOrKeyword(reader, ch);
            }
            else if (ch != '\n' && Char.IsWhiteSpace(ch))
            {
                // Consume any whitespace characters
                while ((reader.Peek() != '\n') && (Char.IsWhiteSpace(reader.Peek())))
                    reader.Read();
                // Line feeds are kept out of whitespace runs so each becomes its own
                // LineTerminator token, e.g. "  \t\n" gives Whitespace then LineTerminator.
                tokenID = CfgTokenId.Whitespace;
            }
            else
            {
                switch (ch)
                {
                    case '\n': tokenID = CfgTokenId.LineTerminator; break;
                    case '\\': tokenID = CfgTokenId.Backslash; break;
                    case ',': tokenID = CfgTokenId.Comma; break;
                    case '=': tokenID = CfgTokenId.Eq; break;
                    case '[': tokenID = CfgTokenId.OpenBracket; break;
                    case ']': tokenID = CfgTokenId.CloseBracket; break;
                    case ':':
                        tokenID = CfgTokenId.Colon;
                        break;
                    case '#':
                        // A comment runs to the end of the line. ReadThrough consumes the line
                        // feed, and stepping back returns it to the stream. At the end of the
                        // document the character stepped over is not a line feed, so it is read
                        // again and stays in the comment.
                        reader.ReadThrough('\n');
                        if (reader.ReadReverse() != '\n')
                            reader.Read();

                        tokenID = CfgTokenId.Comment;
                        break;
                    // parse Negative number
                    case '-':
                        // A hyphen directly followed by a digit starts a negative number, so "-12"
                        // is one NumLiteral; a hyphen on its own is a Hyphen token.
                        char peek = reader.Peek();
                        if (peek >= 0x30 && peek <= 0x39)
                        {
                            reader.Read();
                            tokenID = ParseNumber(reader, ch);
                        }
                        else
                            tokenID = CfgTokenId.Hyphen;
                        break;
                    case '\"':
                        // The opening quote is already consumed; ParseString reads through the
                        // closing one.
                        ParseString(reader);
                        tokenID = CfgTokenId.StringLiteral;
                        break;
                    default:
                        // Any other digit starts a number; any other character leaves tokenID at
                        // Invalid.
                        if (ch >= 0x30 && ch <= 0x39)
                            tokenID = ParseNumber(reader, ch);
                        break;
                }
            }

            if (tokenID != CfgTokenId.Invalid)
                return new MergableLexerResult(MatchType.Complete, new LexicalStateTokenData(lexicalState, tokenID));

            // The unmatched character is given back, so the reader stays where this call began.
            reader.ReadReverse();
            return MergableLexerResult.NoMatch;
        }

        /// <summary>
        /// Consumes a string body through its closing quote. Two quotes in a row stand for a quote
        /// inside the string, so "a""b" is one literal, and an unterminated string runs to the end
        /// of the document.
        /// </summary>
        private void ParseString(ITextBufferReader reader)
        {
            while (!reader.IsAtEnd)
            {
                if (reader.Read() == '\"')
                {
                    if (reader.Peek() != '\"')
                    {
                        break;
                    }
                    reader.Read();
                }
            }
        }

        /// <summary>
        /// Consumes the rest of a number after the first character the caller read. An E or e may
        /// be followed by one sign, so "2.0e-13" is one NumLiteral. Digits, dots and exponent
        /// letters are taken in any order without checking their shape.
        /// </summary>
        int ParseNumber(ITextBufferReader reader, char ch)
        {
            while (IsNumberChar(reader.Peek()))
            {
                var c = reader.Read();
                if (c == 'E' || c == 'e')
                {
                    if (reader.Peek() == '-' || reader.Peek() == '+')
                        reader.Read();
                }
            }

            return CfgTokenId.NumLiteral;
        }

        private bool IsNumberChar(char c)
        {
            // 2e13
            // 2.0e13
            // 2.0E13
            // 2e-13
            return (c >= '0' && c <= '9') ||
                   (c == '.') ||
                   (c == 'E') || (c == 'e');
        }

        /// <summary>
        /// Reads the letters, digits and underscores that follow the first letter, which is
        /// included through Offset - 1. It stops before the first other character and returns the
        /// keyword id when the upper-cased text is in _keywords, else Identifier; case is ignored,
        /// so "end_of_type" gives KeywordEndOfType.
        /// </summary>
        int ParseIdentifierOrKeyword(ITextBufferReader reader, char ch)
        {
            // Keep reading all subsequent identifier characters
            int pos = reader.Offset - 1;

            while (!reader.IsAtEnd)
            {
                char ch2 = reader.Read();
                if (!IsCfgIdentifierChar(ch2))
                {
                    // The character that ended the identifier is put back for the next token.
                    reader.ReadReverse();
                    break;
                }
            }

            // Now check recognized keywords
            if (Char.IsLetter(ch))
            {
                var str = reader.GetSubstring(pos, reader.Offset - pos);
                // make it upper case
                str = str.ToUpperInvariant();

                int tokenID = 0;
                if (!_keywords.TryGetValue(str, out tokenID))
                    return CfgTokenId.Identifier;

                return tokenID;
            }

            return CfgTokenId.Identifier;
        }

        private bool IsCfgIdentifierChar(char ch)
        {
            return Char.IsLetterOrDigit(ch) || ch == '_';
        }
    }
}
