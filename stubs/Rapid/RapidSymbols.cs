// Stand-in for the host's RAPID language service: the symbol table and its symbols.
using System;
using System.Collections.Generic;
using System.Linq;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid.Language
{
    public enum RapidSymbolDataDeclarationKind
    {
        Constant,
        Variable,
        Persistent,
        TaskVariable,
        TaskPersistent,
        StaticVariablePersistent,
        conc,
    }

    public interface IRapidSymbolWithDataType
    {
        string DataType { get; }

        RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable);
    }

    public abstract class RapidSymbol
    {
        public string Name { get; set; }

        public RapidUrl Url { get; set; }

        public RapidUrl ScopeUrl { get; set; }

        public string ModuleDocumentId { get; set; }

        public string HelpText { get; set; }

        public bool Local { get; set; }

        /// <summary>The zero-based line of the declaration.</summary>
        public int SourceLine { get; set; }

        protected RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable, string dataType)
        {
            return symbolTable.FindSymbolFromLocation(dataType, ScopeUrl) as RapidSymbolDataType;
        }
    }

    public class RapidSymbolModule : RapidSymbol
    {
    }

    public class RapidSymbolRoutine : RapidSymbol
    {
        public List<RapidSymbolParameter> Parameters { get; set; }
    }

    public class RapidSymbolProcedure : RapidSymbolRoutine
    {
    }

    public class RapidSymbolFunction : RapidSymbolRoutine, IRapidSymbolWithDataType
    {
        public string DataType { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable)
        {
            return FindDataType(symbolTable, DataType);
        }
    }

    public class RapidSymbolTrap : RapidSymbolRoutine
    {
    }

    public class RapidSymbolDataType : RapidSymbol
    {
        public RobSymbolValueType GetValueType(RapidSymbolTable symbolTable)
        {
            return RobSymbolValueType.Value;
        }
    }

    public class RapidSymbolAtomicType : RapidSymbolDataType
    {
    }

    public class RapidSymbolRecordType : RapidSymbolDataType
    {
        public List<RapidSymbolRecordComponent> Components { get; set; }
    }

    public class RapidSymbolAlias : RapidSymbolDataType
    {
        public string DataType { get; set; }
    }

    public class RapidSymbolRecordComponent : RapidSymbol, IRapidSymbolWithDataType
    {
        public string DataType { get; set; }

        public RapidSymbolRecordType RecordType { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable)
        {
            return FindDataType(symbolTable, DataType);
        }
    }

    public class RapidSymbolDataDeclaration : RapidSymbol, IRapidSymbolWithDataType
    {
        public RapidSymbolDataDeclarationKind Kind { get; set; }

        public string DataType { get; set; }

        public int NumDimensions { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable)
        {
            return FindDataType(symbolTable, DataType);
        }
    }

    public class RapidSymbolParameter : RapidSymbol, IRapidSymbolWithDataType
    {
        public string DataType { get; set; }

        public bool Required { get; set; }

        public int ParameterNum { get; set; }

        public RobSymbolTransferMode TransferMode { get; set; }

        public int NumDimensions { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable symbolTable)
        {
            return FindDataType(symbolTable, DataType);
        }
    }

    public class RapidSymbolLabel : RapidSymbol
    {
    }

    public class RapidSymbolFor : RapidSymbol
    {
    }

    /// <summary>
    /// The symbols of one task. The stand-in parses nothing, so every lookup finds nothing.
    /// </summary>
    public class RapidSymbolTable
    {
        public bool IsComplete => true;

        public RapidSymbol GetSymbolFromUrl(RapidUrl url)
        {
            return null;
        }

        public IEnumerable<RapidSymbol> GetAllSymbols()
        {
            return Enumerable.Empty<RapidSymbol>();
        }

        public RapidSymbol FindSymbolFromLocation(string name, RapidUrl location, Func<RapidSymbol, bool> filter = null)
        {
            return null;
        }

        public RapidSymbol[] GetSymbolsFromName(string name)
        {
            return new RapidSymbol[0];
        }

        public IEnumerable<RapidSymbol> GetVisibleSymbols(RapidUrl location)
        {
            return Enumerable.Empty<RapidSymbol>();
        }

        public IEnumerable<RapidSymbol> FindSymbols(string text, RapidUrl location)
        {
            return Enumerable.Empty<RapidSymbol>();
        }
    }
}
