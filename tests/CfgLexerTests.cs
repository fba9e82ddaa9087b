/*
 * Runs the CFG lexer through an Actipro code document and compares every token's id and source
 * text with an expected list. Lex registers the lexer as the ILexer service of a new
 * SyntaxLanguage, sets the text and walks the current snapshot with a token reader. The last test
 * checks that each classification type of the provider has a distinct, fixed key.
 */
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using RobotStudio.UI.Rapid;
using Xunit;

public class CfgLexerTests
{
    /// <summary>
    /// Each pair holds the token id and the text cut from the input between the token's start and
    /// end offsets, so whitespace and line ends show up as tokens too.
    /// </summary>
    static List<(int Id, string Text)> Lex(string text)
    {
        var language = new SyntaxLanguage("CFG");
        language.RegisterService<ILexer>(new CfgLexer());
        var document = new CodeDocument { Language = language };
        document.SetText(text);
        var tokens = new List<(int, string)>();
        var reader = document.CurrentSnapshot.GetReader(0);
        // Token is null when there is no token at the reader's position, and GoToNextToken returns
        // false past the last token; either one ends the walk.
        while (reader.Token != null)
        {
            tokens.Add((reader.Token.Id, text.Substring(reader.Token.StartOffset, reader.Token.EndOffset - reader.Token.StartOffset)));
            if (!reader.GoToNextToken())
                break;
        }
        return tokens;
    }

    [Fact]
    public void LexesHeaderTypeLineAndAttributes()
    {
        // The header line is a single token, a line starting with # is a comment, a type line is
        // an identifier and a colon, and an attribute is a hyphen followed by its name.
        var tokens = Lex("EIO:CFG_1.0:6:1::\n# signals\nEIO_SIGNAL:\n  -Name \"di1\" -Size 8\n");

        Assert.Equal(new List<(int, string)>
        {
            (CfgTokenId.Header, "EIO:CFG_1.0:6:1::"), (CfgTokenId.LineTerminator, "\n"),
            (CfgTokenId.Comment, "# signals"), (CfgTokenId.LineTerminator, "\n"),
            (CfgTokenId.Identifier, "EIO_SIGNAL"), (CfgTokenId.Colon, ":"), (CfgTokenId.LineTerminator, "\n"),
            (CfgTokenId.Whitespace, "  "), (CfgTokenId.Hyphen, "-"), (CfgTokenId.Identifier, "Name"),
            (CfgTokenId.Whitespace, " "), (CfgTokenId.StringLiteral, "\"di1\""), (CfgTokenId.Whitespace, " "),
            (CfgTokenId.Hyphen, "-"), (CfgTokenId.Identifier, "Size"), (CfgTokenId.Whitespace, " "),
            (CfgTokenId.NumLiteral, "8"), (CfgTokenId.LineTerminator, "\n"),
        }, tokens);
    }

    [Fact]
    public void NumbersStringsAndKeywords()
    {
        // A hyphen before a digit starts a negative number; an exponent takes its sign; a doubled
        // quote stays inside the string; keywords match in any case.
        var tokens = Lex("-1,2e-13 \"a\"\"b\" end_of_type");

        Assert.Equal(new List<(int, string)>
        {
            (CfgTokenId.NumLiteral, "-1"), (CfgTokenId.Comma, ","), (CfgTokenId.NumLiteral, "2e-13"),
            (CfgTokenId.Whitespace, " "), (CfgTokenId.StringLiteral, "\"a\"\"b\""), (CfgTokenId.Whitespace, " "),
            (CfgTokenId.KeywordEndOfType, "end_of_type"),
        }, tokens);
    }

    [Fact]
    public void EachClassificationHasItsOwnKey()
    {
        // The keys are compared in this order, so a reordered or renamed key fails the test.
        var keys = new[] { CfgClassificationTypeProvider.Default, CfgClassificationTypeProvider.Comment, CfgClassificationTypeProvider.MigrationComment,
            CfgClassificationTypeProvider.Type, CfgClassificationTypeProvider.Attrib, CfgClassificationTypeProvider.StringLiteral }.Select(t => t.Key);

        Assert.Equal(new[] { "CfgDefault", "CfgComment", "CfgMigrationComment", "CfgType", "CfgAttrib", "CfgStringLiteral" }, keys);
    }
}
