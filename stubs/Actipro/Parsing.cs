// Stand-in for the third-party code-editor control and its text framework (see README).
// Parsing: parse data, syntax trees, parsers and the parse-request dispatcher. Nothing parses
// by itself; parse data is what is set on a document.
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;

namespace ActiproSoftware.Text.Parsing
{
    public interface IParseData
    {
    }

    public interface IParser
    {
    }

    public interface IParseRequest
    {
    }

    public interface IParserState
    {
        IEnumerable<IParseError> ParseErrors { get; }
    }

    public interface IParseError
    {
        string Message { get; }

        TextPositionRange PositionRange { get; }
    }

    /// <summary>
    /// A node of a syntax tree; offsets are null for nodes that cover no text.
    /// </summary>
    public interface IAstNode
    {
        string Value { get; }

        IList<IAstNode> Children { get; }

        bool HasChildren { get; }

        int? StartOffset { get; }

        int? EndOffset { get; }

        int Length { get; }
    }

    /// <summary>
    /// Reads the tokens a parser consumes.
    /// </summary>
    public interface ITokenReader
    {
    }

    public interface IParseRequestDispatcher
    {
    }

    public static class AmbientParseRequestDispatcherProvider
    {
        public static IParseRequestDispatcher Dispatcher { get; set; }
    }

    public class ParseDataPropertyChangedEventArgs : EventArgs
    {
        public ParseDataPropertyChangedEventArgs(IParseData oldValue, IParseData newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public IParseData OldValue { get; }

        public IParseData NewValue { get; }
    }
}

namespace ActiproSoftware.Text.Parsing.Implementation
{
    /// <summary>
    /// Would run parse requests on worker threads; the stand-in runs none.
    /// </summary>
    public class ThreadedParseRequestDispatcher : IParseRequestDispatcher
    {
    }
}

namespace ActiproSoftware.Text.Parsing.LLParser
{
    public interface ILLParseData : IParseData
    {
        IAstNode Ast { get; }

        ITextSnapshot Snapshot { get; }

        IEnumerable<IParseError> Errors { get; }
    }
}
