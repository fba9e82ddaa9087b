// Stand-in for the host's RAPID language service: the module DOM and its edit transactions.
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// The DOM of one parsed module. The stand-in parser builds none; the classes only carry what
    /// is set on them.
    /// </summary>
    public class RapidDomDocument
    {
        public ITextSnapshot Snapshot { get; set; }

        public RapidDomModule Module { get; set; } = new RapidDomModule();

        public Dictionary<int, RapidSymbol> IdentifierSymbolMap { get; } = new Dictionary<int, RapidSymbol>();
    }

    public class RapidDomElement
    {
        public RapidDomDocument DomDocument { get; set; }

        public IAstNode AstNode { get; set; }
    }

    public class RapidDomModule : RapidDomElement
    {
        public List<RapidDomDataDeclaration> DataDeclarations { get; } = new List<RapidDomDataDeclaration>();

        public List<RapidDomRoutine> Routines { get; } = new List<RapidDomRoutine>();
    }

    public class RapidDomRoutine : RapidDomElement
    {
        public List<RapidDomElement> Statements { get; } = new List<RapidDomElement>();
    }

    public class RapidDomCallStatement : RapidDomElement
    {
        public RapidSymbolRoutine RoutineSymbol { get; set; }
    }

    public class RapidDomDataDeclaration : RapidDomElement
    {
        public RapidDomDataDeclaration(string name, string dataType, RapidSymbolDataDeclarationKind kind, bool local, int[] dimensions)
        {
            Name = name;
            DataType = dataType;
            Kind = kind;
            Local = local;
            Dimensions = dimensions;
        }

        public string Name { get; }

        public string DataType { get; }

        public RapidSymbolDataDeclarationKind Kind { get; }

        public bool Local { get; }

        public int[] Dimensions { get; }

        public RapidSymbolDataDeclaration Symbol { get; set; }

        public RapidSymbolDataType DataTypeSymbol { get; set; }

        public RapidDomElement NameElement { get; set; }

        public RapidDomExpression Value { get; set; }
    }

    /// <summary>The data type of an expression: its name and, when resolved, its symbol.</summary>
    public class RapidDomDataType
    {
        public string Name { get; set; }

        public RapidSymbolDataType Symbol { get; set; }
    }

    public class RapidDomExpression : RapidDomElement
    {
        public RapidDomDataType DataType { get; set; }
    }

    public class RapidDomCustomExpression : RapidDomExpression
    {
        public RapidDomCustomExpression(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class RapidDomArrayExpression : RapidDomExpression
    {
        public List<RapidDomExpression> Elements { get; } = new List<RapidDomExpression>();
    }

    public class RapidDomAggregateExpression : RapidDomExpression
    {
        public List<RapidDomExpression> Elements { get; } = new List<RapidDomExpression>();
    }

    /// <summary>
    /// Collects edits to a module DOM. The stand-in records nothing, so Apply gives back the
    /// original text and no text change is made.
    /// </summary>
    public class RapidEditTransaction
    {
        public RapidEditTransaction(RapidDomDocument domDocument)
        {
            DomDocument = domDocument;
            OriginalText = domDocument?.Snapshot?.Text;
        }

        public RapidDomDocument DomDocument { get; }

        public string OriginalText { get; }

        public bool IsEmpty => true;

        public void DeleteElement(RapidDomElement element)
        {
        }

        public void ReplaceElement(RapidDomElement newElement, RapidDomElement oldElement)
        {
        }

        public void ReplaceElement(string text, RapidDomElement oldElement)
        {
        }

        public void InsertElementLast(RapidDomElement element, IEnumerable<RapidDomElement> siblings)
        {
        }

        public string Apply()
        {
            return OriginalText;
        }

        public static ITextChange CreateTextChange(ITextDocument document, string originalText, string newText, object customData)
        {
            return null;
        }
    }
}
