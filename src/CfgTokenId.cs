/*
 * Defines the integer ids that CfgLexer gives to CFG tokens, and an enum naming the same values.
 */
namespace RobotStudio.UI.Rapid
{
    public class CfgTokenId
    {
        /// <summary>
        /// Zero means no token; the lexer returns NoMatch while its id is still Invalid.
        /// </summary>
        public const int Invalid = 0;
        public const int Header = 5;
        public const int Comment = 6;
        public const int NumLiteral = 10;
        public const int StringLiteral = 11;
        public const int BoolLiteral = 12;
        /// <summary>
        /// Whitespace and Comment tokens are dropped by CfgParserTokenReader before parsing.
        /// </summary>
        public const int Whitespace = 20;
        public const int LineTerminator = 21;
        public const int Backslash = 30;
        public const int Colon = 31;
        public const int Eq = 32;
        public const int Comma = 33;
        public const int Hyphen = 34;
        public const int Identifier = 40;
        public const int OpenBracket = 45;
        public const int CloseBracket = 46;
        /// <summary>
        /// Produced for END_OF_TYPE in any letter case, through the lexer's upper-cased keyword
        /// lookup.
        /// </summary>
        public const int KeywordEndOfType = 50;
    }

    /// <summary>
    /// The CFG token ids by the names that the grammar and the token tagger use; each value is the
    /// <see cref="CfgTokenId"/> that the lexer emits.
    /// </summary>
    public enum CfgTokenType
    {
        /// <summary>
        /// Invalid and Whitespace have no member in this enum.
        /// </summary>
        Header = CfgTokenId.Header,
        Comment = CfgTokenId.Comment,
        Number = CfgTokenId.NumLiteral,
        String = CfgTokenId.StringLiteral,
        Bool = CfgTokenId.BoolLiteral,
        NewLine = CfgTokenId.LineTerminator,
        Backslash = CfgTokenId.Backslash,
        Colon = CfgTokenId.Colon,
        Equals = CfgTokenId.Eq,
        Comma = CfgTokenId.Comma,
        Minus = CfgTokenId.Hyphen,
        Identifier = CfgTokenId.Identifier,
        LBracket = CfgTokenId.OpenBracket,
        RBracket = CfgTokenId.CloseBracket,
        SetEnd = CfgTokenId.KeywordEndOfType,
    }
}
