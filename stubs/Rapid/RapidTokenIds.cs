// Stand-in for the host's RAPID language service: the RAPID token ids.
namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// The RAPID token ids. The values are the numbers that the plug-in's code compares against,
    /// by these names or as literals; the other sets below take their values from here.
    /// </summary>
    public static class RapidTokenId
    {
        public const int Error = 1;
        public const int Whitespace = 2;
        public const int Assignment = 4;
        public const int Colon = 6;
        public const int Backslash = 8;
        public const int Comma = 9;
        public const int Semicolon = 10;
        public const int OpenParenthesis = 13;
        public const int CloseParenthesis = 14;
        public const int OpenCurlyBrace = 15;
        public const int CloseCurlyBrace = 16;
        public const int OpenSquareBrace = 17;
        public const int CloseSquareBrace = 18;
        public const int MODULE = 20;
        public const int FUNC = 22;
        public const int PROC = 24;
        public const int TRAP = 26;
        public const int CASE = 28;
        public const int DEFAULT = 30;
        public const int DO = 31;
        public const int ELSE = 32;
        public const int ENDIF = 35;
        public const int FOR = 39;
        public const int IF = 40;
        public const int TEST = 44;
        public const int THEN = 45;
        public const int WHILE = 48;
        public const int RECORD = 55;
        public const int Identifier = 130;
        public const int Comment = 150;
        public const int LineContinuation = 151;
        public const int Placeholder = 170;

        private const int FirstReservedWord = 20;
        private const int LastReservedWord = 71;

        public static bool IsReservedWordClassificationType(int id)
        {
            return id >= FirstReservedWord && id <= LastReservedWord;
        }

        public static bool IsPlaceholderClassificationType(int id)
        {
            return id == Placeholder;
        }
    }

    public enum RapidTokens
    {
        Whitespace = RapidTokenId.Whitespace,
        OpenParenthesis = RapidTokenId.OpenParenthesis,
        CloseParenthesis = RapidTokenId.CloseParenthesis,
        OpenCurlyBrace = RapidTokenId.OpenCurlyBrace,
        CloseCurlyBrace = RapidTokenId.CloseCurlyBrace,
        OpenSquareBrace = RapidTokenId.OpenSquareBrace,
        CloseSquareBrace = RapidTokenId.CloseSquareBrace,
        KwMODULE = RapidTokenId.MODULE,
        KwFUNC = RapidTokenId.FUNC,
        KwPROC = RapidTokenId.PROC,
        KwTRAP = RapidTokenId.TRAP,
        KwCASE = RapidTokenId.CASE,
        KwDEFAULT = RapidTokenId.DEFAULT,
        KwDO = RapidTokenId.DO,
        KwELSE = RapidTokenId.ELSE,
        KwENDIF = RapidTokenId.ENDIF,
        KwFOR = RapidTokenId.FOR,
        KwIF = RapidTokenId.IF,
        KwTEST = RapidTokenId.TEST,
        KwTHEN = RapidTokenId.THEN,
        KwWHILE = RapidTokenId.WHILE,
        KwRECORD = RapidTokenId.RECORD,
        SingleLineComment = RapidTokenId.Comment,
        LineContinuation = RapidTokenId.LineContinuation,
    }

    public static class RapidLexicalTokenId
    {
        public const int Error = RapidTokenId.Error;
        public const int Whitespace = RapidTokenId.Whitespace;
        public const int OpBackslash = RapidTokenId.Backslash;
        public const int OpComma = RapidTokenId.Comma;
        public const int OpParenthesesOpen = RapidTokenId.OpenParenthesis;
        public const int OpParenthesesClose = RapidTokenId.CloseParenthesis;
        public const int OpBraceOpen = RapidTokenId.OpenCurlyBrace;
        public const int OpBraceClose = RapidTokenId.CloseCurlyBrace;
        public const int OpBracketOpen = RapidTokenId.OpenSquareBrace;
        public const int OpBracketClose = RapidTokenId.CloseSquareBrace;
        public const int IdKeyword = RapidTokenId.Identifier;
        public const int Comment = RapidTokenId.Comment;
    }

    public enum RapidToken
    {
        Identifier = RapidTokenId.Identifier,
    }
}
