using System;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Values are single bits so scopes nest by combining; for example a for-loop inside a routine
    /// inside a module is Module | Routine | For = 0x0D.
    /// </summary>
    [Flags]
    public enum RapidCodeContextScope
    {
        /// <summary>
        /// No scope, ie, empty document open
        /// </summary>
        None = 0x0,
        /// <summary>
        /// Within module context
        /// </summary>
        Module = 0x01,
        /// <summary>
        /// Within record definition context (in the Type definitions section)
        /// </summary>
        RecordDefinition = 0x02,
        /// <summary>
        /// Within routine context
        /// </summary>
        Routine = 0x04,
        /// <summary>
        /// Within 'for' block in All contexts except RecordDefinition
        /// </summary>
        For = 0x08,
        /// <summary>
        /// In the global type-definitions area
        /// </summary>
        TypeDefinitionsArea = 0x10,
        /// <summary>
        /// In the global data-declarations area
        /// </summary>
        DataDeclarationsArea = 0x20,
        /// <summary>
        /// In the global routine-declarations area
        /// </summary>
        RoutineDeclarationsArea = 0x40,
        /// <summary>
        /// Routine parameter list
        /// </summary>
        ParameterList=0x80,
        /// <summary>
        /// In if-block
        /// </summary>
        If=0x100,
        /// <summary>
        /// In while-block
        /// </summary>
        While=0x200,
        /// <summary>
        /// In test-block
        /// </summary>
        Test=0x400,
        /// <summary>
        /// In the routine-data-declarations area
        /// </summary>
        RoutineDataDeclarationsArea = 0x800
    }

    /// <summary>
    /// Where the caret sits relative to the token that established the current context.
    /// </summary>
    public enum RapidCodeContextTokenPos
    {
        /// <summary>
        /// We are after the context token
        /// </summary>
        After,
        /// <summary>
        /// We are before the context token
        /// </summary>
        Before,
        /// <summary>
        /// We are inside the context token
        /// </summary>
        Inside
    }
}
