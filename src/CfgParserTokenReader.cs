/*
 * Token reader for the CFG parser that hides Comment and Whitespace tokens and passes line
 * terminators and every other token on.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;

namespace RobotStudio.UI.Rapid
{
    class CfgParserTokenReader : MergableTokenReader
    {
        public CfgParserTokenReader(ITextBufferReader reader, IMergableLexer lexer)
            : base(reader, lexer)
        { }

        protected override IToken GetNextToken()
        {
            IToken token = base.GetNextToken();
            while (!IsAtEnd)
            {
                // A skipped token is replaced by the next one until another id appears; once the
                // reader is at its end, the last token read is returned whatever its id.
                switch (token.Id)
                {
                    case CfgTokenId.Comment:
                    case CfgTokenId.Whitespace:
                        token = base.GetNextToken();
                        break;
                    default:
                        return token;
                }
            }
            return token;
        }

    }
}
