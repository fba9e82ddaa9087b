// Placeholder until the owning area's stand-in lands.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActiproSoftware.Text
{
    public interface ITextDocument
    {
        Dictionary<object, object> Properties { get; }
        ITextSnapshot CurrentSnapshot { get; }
        string FileName { get; set; }
        bool IsModified { get; set; }
        void SetText(string text);
    }

    public interface ICodeDocument : ITextDocument
    {
        ISyntaxLanguage Language { get; set; }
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

    public interface ISyntaxLanguage
    {
    }

    public interface IClassificationType
    {
    }
}

namespace ActiproSoftware.Text.Implementation
{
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
        public IEnumerable<ActiproSoftware.Text.Parsing.IParseError> Errors { get; }
    }
}

namespace DRAVEVIO.Robotics.Math
{
    public struct Matrix4
    {
    }
}

namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection
    {
        public RobRapid Rapid { get; }
        public RobFileTransfer FileTransfer { get; }
        public RobConnectionRetained GetRetained() => null;
    }

    public class RobRapid
    {
        public Task<string> GetModuleText(string taskName, string moduleName) => null;
        public Task<int> GetChangeCount(string taskName, string moduleName) => null;
        public Task<RobPCP[]> GetBreakpoints(string taskName) => null;
        public Task StartExecution(string taskName, RobRegainMode regainMode, RobExecutionMode executionMode, int cycles, bool a, bool stopAtBreakpoints, bool b) => null;
        public Task StopExecution(string taskName, RobStopMode stopMode, bool a) => null;
    }

    public class RobFileTransfer
    {
        public Task<string> GetText(string path, System.Text.Encoding encoding) => null;
    }

    public class RobConnectionRetained
    {
        public RobotStudio.Services.RobApi.Retained.RobRetainedRapid Rapid { get; }
    }

    public class RobTaskPanelItem
    {
        public string Name { get; }
        public RobTaskSelectionState State { get; }
    }

    public class RobPos
    {
        public int Line { get; }
    }

    public class RobPCP
    {
        public string ModuleName { get; }
    }

    public enum RobExecutionState { Ready, Running, Stopped }
    public enum RobExecutionMode { Continuous }
    public enum RobRegainMode { Continue }
    public enum RobStopMode { Cycle }
    public enum RobTaskSelectionState { Selected }
    public enum RobSymbolTransferMode { None }
    public enum RobSymbolValueType { Value, NonValue }
}

namespace RobotStudio.Services.RobApi.Retained
{
    public class RobRetainedRapid
    {
        public IEnumerable<RobRetainedRapidTask> Tasks { get; }
        public IEnumerable<RobTaskPanelItem> TaskPanel { get; }
    }

    public class RobRetainedRapidTask
    {
        public string Name { get; }
        public RobExecutionState ExecutionState { get; }
    }
}
