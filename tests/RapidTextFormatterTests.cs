using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.UI.Rapid;
using Xunit;

// RapidSyntaxLanguage needs WPF for its highlighting; the formatter runs on a document of the
// same lexer.
public class RapidTextFormatterTests
{
  [Fact]
  public void FormattingASelectionKeepsTheLineBreakAfterIt()
  {
    var language = new SyntaxLanguage("RAPID");
    language.RegisterService<ILexer>(new RapidLexer());
    var document = new CodeDocument { Language = language };
    document.SetText("x;   \ny;\n");

    // The first line with its line break is selected; its trailing blanks go, the break stays.
    new RapidTextFormatter().Format(new TextSnapshotRange(document.CurrentSnapshot, new TextRange(0, 6)));

    Assert.Equal("x;\ny;\n", document.CurrentSnapshot.Text);
  }
}
