// Stand-in for the third-party code-editor control and its text framework (see README).
// Parsing: parse data, syntax trees, parsers and the parse-request dispatcher. A document runs
// its language's parser when its text or language changes, through the ambient dispatcher when
// one is set, else at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;

namespace ActiproSoftware.Text.Parsing
{
    public interface IParseData
    {
    }

    public interface IParser
    {
        IParseData Parse(IParseRequest request);
    }

    public interface IParseRequest
    {
        IParser Parser { get; }

        ITextSnapshot Snapshot { get; }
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
        /// <summary>
        /// Runs the request's parser; the task ends with the parse data it made.
        /// </summary>
        Task<IParseData> QueueRequest(IParseRequest request);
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
    /// Runs parse requests on worker threads, one after another, so results come in the order
    /// asked.
    /// </summary>
    public class ThreadedParseRequestDispatcher : IParseRequestDispatcher
    {
        private Task<IParseData> _last = Task.FromResult<IParseData>(null);

        public Task<IParseData> QueueRequest(IParseRequest request)
        {
            return _last = _last.ContinueWith(_ => request.Parser.Parse(request), TaskScheduler.Default);
        }
    }

    internal sealed class ParseRequest : IParseRequest
    {
        public ParseRequest(IParser parser, ITextSnapshot snapshot)
        {
            Parser = parser;
            Snapshot = snapshot;
        }

        public IParser Parser { get; }

        public ITextSnapshot Snapshot { get; }
    }

    internal sealed class ParseError : IParseError
    {
        public ParseError(string message, TextPositionRange positionRange)
        {
            Message = message;
            PositionRange = positionRange;
        }

        public string Message { get; }

        public TextPositionRange PositionRange { get; }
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
