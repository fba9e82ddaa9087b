/*
 * Defines an LL grammar for the cfg text format. A document is a header token, newlines, zero or
 * more types, optional trailing newlines and the end of input. Each type is a "name:" or
 * "name=type:" header followed by instances. Each instance is one or more lines of "-identifier
 * value" attributes, joined by backslash-newline continuations. The constructor calls
 * BuildGrammar, which creates terminals bound to CfgTokenType ids, creates the non-terminals,
 * assigns their productions with AST shaping rules and finally sets Root.
 */
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;
using System;

namespace RobotStudio.UI.Rapid
{
    #region CfgGrammar class

    /// <summary>
    /// A grammar that understands the *.cfg language.
    /// </summary>
    public class CfgGrammar : Grammar
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the CfgGrammar class.
        /// </summary>
        public CfgGrammar() : base("CfgGrammar")
        {
            // False is the only value passed, so the Type production inside BuildGrammar is always
            // assigned.
            BuildGrammar(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the grammar.
        /// </summary>
        private void BuildGrammar(bool typeGrammar)
        {
            // Define terminals referenced in the grammar
            Terminal terNumber = CreateTerminal((int)CfgTokenType.Number, "number");
            // Each alias string is the name shown for that terminal in parse error messages.
            Terminal terString = CreateTerminal((int)CfgTokenType.String, "string");
            Terminal terBool = CreateTerminal((int)CfgTokenType.Bool, "bool");
            
            Terminal terIdentifier = CreateTerminal((int)CfgTokenType.Identifier, "identifier");

            Terminal terHeader = CreateTerminal((int)CfgTokenType.Header, "header");
            Terminal terNewline = CreateTerminal((int)CfgTokenType.NewLine, "newline");
            Terminal terSetEnd = CreateTerminal((int)CfgTokenType.SetEnd, "END_OF_TYPE");

            // A backslash starts a continuation line inside an instance; see the ntTypeContent
            // production.
            Terminal terAssignmentStart = CreateTerminal((int)CfgTokenType.Backslash, "\\");
            Terminal terTypeSeparate = CreateTerminal((int)CfgTokenType.Colon, ":");
            Terminal terNameTypeSeparate = CreateTerminal((int)CfgTokenType.Equals, "=");
            Terminal terValueSeparate1 = CreateTerminal((int)CfgTokenType.Comma, ",");
            // Although named as a value separator, the minus is used only as the prefix that
            // introduces an attribute name.
            Terminal terValueSeparate2 = CreateTerminal((int)CfgTokenType.Minus, "-");

            Terminal terAggregateStart = CreateTerminal((int)CfgTokenType.LBracket, "[");
            Terminal terAggregateEnd = CreateTerminal((int)CfgTokenType.RBracket, "]");

            // Id -1, aliased DocEnd, closes the document production and may also end the last
            // instance.
            Terminal terEOF = CreateTerminal(-1, "DocEnd");

            // Define non-terminals referenced in the grammar
            NonTerminal ntDocument = CreateNonTerminal("CfgDocument");
            NonTerminal ntBoolLiteral = CreateNonTerminal("BoolLiteral");
            NonTerminal ntStringLiteral = CreateNonTerminal("StringLiteral");
            NonTerminal ntValue = CreateNonTerminal("CfgValue");
            NonTerminal ntValueElem = CreateNonTerminal("ValueElem");
            NonTerminal ntValueElemList = CreateNonTerminal("ValueElemList");
            NonTerminal ntValueAggr = CreateNonTerminal("valueAggr");

            NonTerminal ntHeader = CreateNonTerminal("TypeHdr");
            // The second argument replaces the key in error messages, so errors read "Type" and
            // "Instance".
            NonTerminal ntType = CreateNonTerminal("CfgType", "Type");
            NonTerminal ntTypeContent = CreateNonTerminal("CfgInstance", "Instance");
            NonTerminal ntTypeAttrib = CreateNonTerminal("CfgInstanceLine");
            NonTerminal ntTypeAttribItem = CreateNonTerminal("CfgAttrib");
            NonTerminal ntNewLine = CreateNonTerminal("NewLines");

            ////
            //// Literals
            ////
            ntStringLiteral.Production = terString.ToTerm();
            ntBoolLiteral.Production = terBool.ToTerm();
            // The labelled alternative is lifted with AstChildFrom, so a value element becomes the
            // node of whichever alternative matched, with no wrapper node.
            ntValueElem.Production = (ntValueAggr | terNumber | ntStringLiteral | ntBoolLiteral | terIdentifier).SetLabel("p") > AstChildFrom("p");
            // Only the "v" element of each repetition is kept, so commas are dropped; "1,2,3"
            // yields a Value node with three children.
            ntValue.Production = ntValueElem["first"] + (terValueSeparate1 + ntValueElem["v"] > AstFrom("v")).ZeroOrMore().SetLabel("rest") > Ast("Value", AstFrom("first"), AstChildrenFrom("rest")); ;

            // Brackets group a comma-separated list such as "[1,2]" into a single value element,
            // and aggregates may nest.
            ntValueAggr.Production = terAggregateStart + ntValueElem + (terValueSeparate1 + ntValueElem).ZeroOrMore() + terAggregateEnd;

            ////
            //// Instance
            ////
            ntNewLine.Production = terNewline.OneOrMore();

            // "ALPHA:" gives TypeHdr(ALPHA); "ALPHA=BETA:" also carries BETA as the optional type
            // child.
            ntHeader.Production = terIdentifier["name"] + (terNameTypeSeparate + terIdentifier["type"]).Optional() + terTypeSeparate > Ast("TypeHdr", AstFrom("name"), AstFrom("type"));

            if (!typeGrammar)
            {
                // The Type node's first child is TypeHdr, whose first child is the name;
                // CfgOutliningNodeDefinition reads Children[0].Children[0] to label collapsed
                // types.
                ntType.Production = ntHeader["id"] + ntNewLine + ntTypeContent.ZeroOrMore().SetLabel("in") + terNewline.ZeroOrMore() > Ast("Type", AstFrom("id"), Ast("Instances", AstChildrenFrom("in")));
            }
            // Continuation lines must follow a backslash and newline, and the instance ends at
            // newlines or at the end of the document; the Instance node collects the attribute
            // children of every line.
            ntTypeContent.Production = ntTypeAttrib["first"] + (terAssignmentStart + ntNewLine + ntTypeAttrib["next"] > AstFrom("next")).ZeroOrMore().SetLabel("rest") + (ntNewLine | terEOF) > Ast("Instance", AstChildrenFrom("first"), AstChildrenFrom("rest", 1));

            // The wrapper node exists only to be flattened: its attribute children are taken by
            // the Instance rule.
            ntTypeAttrib.Production = ntTypeAttribItem.OneOrMore().SetLabel("x") > Ast("unused", AstChildrenFrom("x"));
            // The value is optional, so "-Flag" alone parses as an Attrib with only an id.
            ntTypeAttribItem.Production = terValueSeparate2 + terIdentifier["id"] + ntValue.Optional().SetLabel("val") > Ast("Attrib", AstFrom("id"), AstFrom("val"));
            ////
            //// Document
            ////
            ntDocument.Production = terHeader["hdr"] + ntNewLine + ntType.ZeroOrMore().SetLabel("types") + terNewline.ZeroOrMore() + terEOF > Ast("CfgDocument", AstFrom("hdr"), Ast("Types", AstChildrenFrom("types")));

            ////
            //// Set the top-level node of the grammar (required)
            ////
            this.Root = ntDocument;

        }

        /// <summary>
        /// Creates a terminal.
        /// </summary>
        /// <param name="tokenId">The token id.</param>
        /// <param name="errorAlias">The alias to be used during error reporting.</param>
        /// <returns>The new terminal.</returns>
        private Terminal CreateTerminal(int tokenId, string errorAlias = null)
        {
            Terminal result = new Terminal(tokenId);
            // Null or empty aliases are skipped, so the terminal keeps whatever error alias it has
            // by default.
            if (!string.IsNullOrEmpty(errorAlias))
                result.ErrorAlias = errorAlias;
            return result;
        }

        /// <summary>
        /// Creates a non-terminal.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="errorAlias">The alias to be used during error reporting.</param>
        /// <returns>The new non-terminal.</returns>
        private NonTerminal CreateNonTerminal(string key, string errorAlias = null)
        {
            NonTerminal result = new NonTerminal(key);
            // As with terminals, the alias is set only when one is supplied.
            if (!string.IsNullOrEmpty(errorAlias))
                result.ErrorAlias = errorAlias;
            return result;
        }

        #endregion

    }

    #endregion
}
