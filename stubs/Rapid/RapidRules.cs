// Stand-in for the host's RAPID language service: instruction rules and instruction metadata.
using System.Collections.Generic;
using ActiproSoftware.Text;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// The instruction palettes and rules of a task. The stand-in's task contexts have none; a
    /// rules object holds what is set on it and generates no text.
    /// </summary>
    public class RapidRules
    {
        public List<RapidRulesPalette> Palettes { get; } = new List<RapidRulesPalette>();

        public Dictionary<string, RapidRulesInstruction> Instructions { get; } = new Dictionary<string, RapidRulesInstruction>();

        public string GetInstructionText(string instructionName, RapidTaskContext taskContext, TextSnapshotOffset offset)
        {
            return null;
        }

        public string GetArgumentTextForCompletion(string routineName, RapidSymbolParameter parameter, TextSnapshotOffset offset)
        {
            return null;
        }

        public static string GenerateDefaultValueForType(string dataType, RapidSymbolTable symbolTable, RapidUrl scopeUrl)
        {
            return null;
        }
    }

    public class RapidRulesPalette
    {
        public string Name { get; set; }

        public List<RapidRulesPaletteItem> Items { get; } = new List<RapidRulesPaletteItem>();
    }

    public class RapidRulesPaletteItem
    {
        public string Name { get; set; }
    }

    public class RapidRulesInstruction
    {
        public bool Hidden { get; set; }
    }

    /// <summary>Instruction metadata of a task. The stand-in's task contexts have none.</summary>
    public class RapidMetaData
    {
        public RapidMetaDataInstruction GetInstruction(string name)
        {
            return null;
        }
    }

    public class RapidMetaDataInstruction
    {
        public RapidMetaDataArgument GetArgument(string name)
        {
            return null;
        }
    }

    public class RapidMetaDataArgument
    {
        public string FilterRegEx { get; set; }

        public string LimitsText { get; set; }
    }
}
