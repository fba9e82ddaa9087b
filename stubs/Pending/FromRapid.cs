// Placeholder until the owning area's stand-in lands.
using System.Collections.Generic;

namespace ActiproSoftware.Text
{
    public interface ITextDocument
    {
        ITextSnapshot CurrentSnapshot { get; }
        string FileName { get; set; }
        bool IsModified { get; set; }
        ActiproSoftware.Text.Utility.PropertyDictionary Properties { get; }
        void SetText(string text);
    }

    public interface ICodeDocument : ITextDocument
    {
        ActiproSoftware.Text.Implementation.SyntaxLanguage Language { get; set; }
    }

    public interface ITextSnapshot
    {
        ITextDocument Document { get; }
        string Text { get; }
    }

    public struct TextPosition
    {
        public TextPosition(int line, int character)
        {
        }
    }

    public struct TextSnapshotOffset
    {
    }

    public interface ITextChange
    {
    }

    public interface IClassificationType
    {
    }
}

namespace ActiproSoftware.Text.Utility
{
    public class PropertyDictionary : Dictionary<object, object>
    {
    }
}

namespace ActiproSoftware.Text.Implementation
{
    public class SyntaxLanguage
    {
    }

    public class ClassificationType : IClassificationType
    {
        public ClassificationType(string key)
        {
        }
    }
}

namespace ActiproSoftware.Text.Lexing
{
    public interface ILexer
    {
    }
}

namespace ActiproSoftware.Text.Parsing
{
    public interface IParser
    {
    }

    public interface IParseData
    {
    }

    public interface IParseError
    {
    }

    public interface IAstNode
    {
        string Value { get; }
        IList<IAstNode> Children { get; }
        int? StartOffset { get; }
        int? EndOffset { get; }
    }
}

namespace ActiproSoftware.Text.Parsing.LLParser.Implementation
{
    public class LLParseData : ActiproSoftware.Text.Parsing.IParseData
    {
        public IEnumerable<ActiproSoftware.Text.Parsing.IParseError> Errors { get; set; }
    }
}
