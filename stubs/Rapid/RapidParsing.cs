// Stand-in for the host's RAPID language service: lexer, parser, parse data and classification types.
using System;
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>The RAPID lexer. The stand-in yields no tokens.</summary>
    public class RapidLexer : ILexer
    {
    }

    /// <summary>The RAPID parser. The stand-in gives parse data with no tree and no errors.</summary>
    public class RapidParser : IParser
    {
        public IParseData Parse(IParseRequest request)
        {
            return new RapidParseData { Snapshot = request.Snapshot };
        }

        public enum Tokens
        {
            UnrestrictedIdentifier = RapidTokenId.Identifier,
        }
    }

    /// <summary>Registered by the language so that token tags are available.</summary>
    public class RapidTokenTaggerProvider
    {
    }

    /// <summary>The result of a parse: the AST, the module DOM and the symbol maps.</summary>
    public class RapidParseData : LLParseData
    {
        public RapidDomDocument DomDocument { get; set; }

        public Dictionary<IAstNode, RapidSymbol> AstNodeToSymbolMap { get; } = new Dictionary<IAstNode, RapidSymbol>();

        public Dictionary<string, IAstNode> SymbolUrlToAstNameNodeMap { get; } = new Dictionary<string, IAstNode>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<IParseError> SyntaxErrors => Errors;
    }

    public static class RapidClassificationTypeProvider
    {
        public static IClassificationType Default { get; } = new ClassificationType("RapidDefault");

        public static IClassificationType InstalledIdentifier { get; } = new ClassificationType("RapidInstalledIdentifier");

        public static IClassificationType OtherIdentifier { get; } = new ClassificationType("RapidOtherIdentifier");

        public static IClassificationType ReservedWord { get; } = new ClassificationType("RapidReservedWord");

        public static IClassificationType Comment { get; } = new ClassificationType("RapidComment");

        public static IClassificationType LateBinding { get; } = new ClassificationType("RapidLateBinding");

        public static IClassificationType StringLiteral { get; } = new ClassificationType("RapidStringLiteral");

        public static IClassificationType Number { get; } = new ClassificationType("RapidNumber");

        public static IClassificationType Placeholder { get; } = new ClassificationType("RapidPlaceholder");

        public static IClassificationType Warning { get; } = new ClassificationType("RapidWarning");
    }
}
