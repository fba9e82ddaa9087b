// Stand-in for the robot controller connection API (a device): positions, pointers, symbols,
// search properties, errors and the small records that its calls return.
using System;
using System.Diagnostics;

namespace RobotStudio.Services.RobApi
{
    // A position in module text; line and column are one-based (0, 0 means none).
    public class RobPos
    {
        public RobPos(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }

        public override string ToString()
        {
            return $"{Line},{Column}";
        }
    }

    public class RobPosExt
    {
        public RobPosExt(RobPos startPos, RobPos endPos)
        {
            StartPos = startPos;
            EndPos = endPos;
        }

        public RobPos StartPos { get; }

        public RobPos EndPos { get; }
    }

    // A program pointer or motion pointer: the module, the routine and the place in the text.
    public class RobPCP
    {
        public RobPCP(string moduleName, string routineName, RobPosExt range)
        {
            ModuleName = moduleName;
            RoutineName = routineName;
            Range = range;
        }

        public string ModuleName { get; }

        public string RoutineName { get; }

        public RobPosExt Range { get; }
    }

    public class RobActivationRecord
    {
        public RobPosExt PCP { get; set; }

        // The routine's URL without a leading slash, e.g. "RAPID/T_ROB1/MainModule/main".
        public string RoutineUrl { get; set; }

        public int ExecutionLevel { get; set; }
    }

    public class RobSymbol
    {
        public RobSymbol(string name, string url)
        {
            Name = name;
            Url = url;
        }

        public string Name { get; }

        public string Url { get; }
    }

    public interface IRobSymbolWithDataType
    {
        string DataType { get; }
    }

    // A data declaration found in a module's text.
    public class RobDataSymbol : RobSymbol, IRobSymbolWithDataType
    {
        public RobDataSymbol(string name, string url, string dataType) : base(name, url)
        {
            DataType = dataType;
        }

        public string DataType { get; }
    }

    public class RobSymbolDeclarationExtent
    {
        public RobPosExt ValueRange { get; set; }
    }

    public class RobSymbolSearchProperties
    {
        public RobSymbolSearchProperties()
        {
        }

        public RobSymbolSearchProperties(RobSymbolType symbolTypes, RobSymbolSearchMethod searchMethod)
        {
            SymbolTypes = symbolTypes;
            SearchMethod = searchMethod;
        }

        public string BlockUrl { get; set; }

        public string Url { get; set; }

        public bool Recursive { get; set; }

        public string RegEx { get; set; }

        public RobSymbolType SymbolTypes { get; set; }

        public RobSymbolSearchMethod SearchMethod { get; set; }

        public bool Builtin { get; set; }

        public bool Installed { get; set; }

        public string DataType { get; set; }
    }

    public class RobObjectInfo
    {
        public RobObjectInfo(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        // "Task" for a task, "SysMod" for a system module, "Mod" for a program module.
        public string Type { get; }
    }

    public class RobFileInfo
    {
        public RobFileInfo(string path, bool isDirectory)
        {
            Path = path;
            IsDirectory = isDirectory;
        }

        // The controller path of the entry.
        public string Path { get; }

        public bool IsDirectory { get; }
    }

    public class RobTaskPanelItem
    {
        public RobTaskPanelItem(string name, RobTaskSelectionState state)
        {
            Name = name;
            State = state;
        }

        public string Name { get; }

        public RobTaskSelectionState State { get; }
    }

    public class RobTaskProperties
    {
        public RobTaskType Type { get; set; }

        public RobTaskTrustLevel TrustLevel { get; set; }
    }

    public class RobRapidChangeData
    {
        public RobRapidChangeData(RobRapidChangeType changeType, string taskName, string moduleName, int changeCount)
        {
            ChangeType = changeType;
            TaskName = taskName;
            ModuleName = moduleName;
            ChangeCount = changeCount;
        }

        public RobRapidChangeType ChangeType { get; }

        public string TaskName { get; }

        public string ModuleName { get; }

        public int ChangeCount { get; }
    }

    // One event log message, identified by its domain and number.
    public class RobEventLogMessage
    {
        public RobEventLogMessage(int domain, int number)
        {
            Domain = domain;
            Number = number;
        }

        public int Domain { get; }

        public int Number { get; }
    }

    public class RobEventLogMessageBody
    {
        public string Title { get; set; } = "";

        public string Description { get; set; } = "";
    }

    public class RobBuildErrorMsg
    {
        public string TaskName { get; set; }

        public string ModuleName { get; set; }

        public RobPos Pos { get; set; }

        public RobEventLogMessage ElogMsg { get; set; }
    }

    public class ControllerCredentials
    {
        public bool Local { get; set; }
    }

    public class RobApiException : Exception
    {
        public RobApiException(int robHResult, string message) : base(message)
        {
            RobHResult = robHResult;
        }

        public int RobHResult { get; }
    }

    public static class RobApiLogger
    {
        public static void LogRobApiException(string commandId, RobCtrlType controllerType, RobApiException ex)
        {
            Trace.WriteLine($"{commandId} ({controllerType}): {ex.RobHResult}: {ex.Message}");
        }
    }
}
