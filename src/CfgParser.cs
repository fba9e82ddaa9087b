/*
 * Builds the LL parser for CFG documents from CfgGrammar and feeds it tokens from a CfgLexer
 * wrapped in CfgParserTokenReader, so comments and whitespace never reach the grammar. Parse
 * errors are only written to the debug output, and the parse data is returned unchanged.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;
using ActiproSoftware.Text.Utility;


namespace RobotStudio.UI.Rapid
{
    public class CfgParser : LLParserBase
    {
        public CfgParser()
            : base(new CfgGrammar())
        { }

        public override ITokenReader CreateTokenReader(ITextBufferReader reader)
        {
            return new CfgParserTokenReader(reader, new CfgLexer());
        }

        protected override IParseData CreateParseData(IParseRequest request, IParserState state)
        {
            var data = base.CreateParseData(request, state);

            foreach (var err in state.ParseErrors)
                System.Diagnostics.Debug.WriteLine("Error: " + err.Message);
            return data;
        }
    }

}
