/*
 * Configures the library's structure matcher with Rapid's token ids for curly braces, parentheses
 * and square brackets. The editor's structure matching therefore goes by Rapid's token ids; this
 * class adds no other behavior.
 */
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Text.Analysis.Implementation;
using Text = ActiproSoftware.Text;
using RobotStudio.Services.Rapid.Language;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using Media = System.Windows.Media;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;

namespace RobotStudio.UI.Rapid
{
    class RapidStructureMatcher : StructureMatcher
    {
        public RapidStructureMatcher()
        {
            // Each id comes from RapidTokens, so a bracket is recognized only when the Rapid lexer
            // gives it one of these ids.
            this.OpenCurlyBraceTokenId = (int)RapidTokens.OpenCurlyBrace;
            this.CloseCurlyBraceTokenId = (int)RapidTokens.CloseCurlyBrace;
            this.OpenParenthesisTokenId = (int)RapidTokens.OpenParenthesis;
            this.CloseParenthesisTokenId = (int)RapidTokens.CloseParenthesis;
            this.OpenSquareBraceTokenId = (int)RapidTokens.OpenSquareBrace;
            this.CloseSquareBraceTokenId = (int)RapidTokens.CloseSquareBrace;
        }
    }
}
