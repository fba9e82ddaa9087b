// Stand-in for the robot controller connection API (a device): its enums and result codes.
using System;

namespace RobotStudio.Services.RobApi
{
    public enum RobCtrlType
    {
        Real,
        Virtual,
        IRC5,
        Revision6
    }

    public enum RobExecutionState
    {
        Ready,
        Running,
        Stopped,
        RapidRunStopped,
        Initialized = Stopped
    }

    public enum RobControllerExecutionState
    {
        Halted,
        Running
    }

    public enum RobExecutionMode
    {
        Continuous,
        StepInto,
        StepOver,
        StepOut
    }

    public enum RobRegainMode
    {
        Continue
    }

    public enum RobStopMode
    {
        Cycle
    }

    public enum RobRapidExecutionCycle
    {
        Once,
        Forever
    }

    public enum RobRapidLoadMode
    {
        Replace
    }

    public enum RobRestartMode
    {
        Warm,
        Cold
    }

    public enum RobControllerOperatingMode
    {
        Auto,
        Manual,
        ManualRestricted
    }

    public enum RobControllerState
    {
        MotorsOn,
        MotorsOff,
        GuardStop,
        SystemFailure
    }

    public enum RobMastershipPolicy
    {
        Disabled,
        Manual,
        NeverDisconnectOnReset
    }

    public enum RobMastershipResource
    {
        Rapid,
        Edit,
        Execution,
        Motion,
        MotionTask,
        Task,
        Task1
    }

    public enum RobDisableReason
    {
        Available,
        ExecutionState
    }

    [Flags]
    public enum RobModuleAttributes
    {
        None = 0,
        Sys = 1,
        NoStepIn = 2,
        ReadOnly = 4,
        ViewOnly = 8,
        NoView = 16,
        Encoded = 32
    }

    [Flags]
    public enum RobSymbolType
    {
        None = 0,
        Constant = 1,
        Variable = 2,
        Persistent = 4,
        Task = 8,
        Module = 16,
        All = Constant | Variable | Persistent | Task | Module
    }

    public enum RobSymbolSearchMethod
    {
        Global,
        SearchIn,
        ActiveCall,
        Regexp
    }

    [Flags]
    public enum RobSymbolTransferMode
    {
        None = 0,
        InOut = 1,
        Ref = 2,
        Persistent = 4
    }

    public enum RobSymbolValueType
    {
        Value,
        NonValue
    }

    public enum RobTaskSelectionState
    {
        Unknown,
        Selected,
        Unselected
    }

    public enum RobTaskType
    {
        Normal,
        Static
    }

    public enum RobTaskTrustLevel
    {
        SysFail,
        NoSafety
    }

    public enum RobRapidChangeType
    {
        Created,
        Deleted,
        TaskCount,
        ModuleCount,
        ModuleUpdate,
        ModuleDelete,
        RoutineUpdate,
        RoutineDelete
    }

    public enum RobRapidError
    {
        ERR_NONE,
        ERR_PATH_SYNTAX,
        ERR_SEMANTIC
    }

    public enum RobApiResult
    {
        ProductionMode = 1,
        NoFile,
        NotFound
    }

    public enum RobResult
    {
        ProgramPointerCannotBeMovedHere = 1,
        FailedToSetControllerIntoCorrectMode
    }

    // Error codes carried by RobApiException.RobHResult. The two "not found" codes are the values
    // that the project's callers test for.
    public static class RobHResult
    {
        public const int RAPID_SYMBOL_NOT_FOUND = -1073445866;
        public const int E_RAPID_NOTFOUND = -1073445879;
        public const int RAPID_MODULE_EXISTS = -1073445870;
        public const int RAPID_EXE_INVALID_POS = -1073445860;
        public const int CONTROLLER_E_EXEC_STATE = -1073445850;
        public const int CTRL_MODE_REJECT = -1073445840;
        public const int CfgTaskNotDefined = -1073445830;
    }

    public static class RobControllerCapability
    {
        public const string UAS_RAPID_EXECUTE = "UAS_RAPID_EXECUTE";
        public const string UAS_RAPID_DEBUG = "UAS_RAPID_DEBUG";
    }
}
