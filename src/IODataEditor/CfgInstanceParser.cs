using ActiproSoftware.Text.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    /// <summary>
    /// Reads the attributes of one cfg instance from the syntax tree that CfgGrammar builds:
    /// an Instance node whose children are Attrib nodes, each with the attribute's identifier and,
    /// unless the attribute stands alone, a Value node holding the comma-separated elements.
    /// </summary>
    public static class CfgInstanceParser
    {
        /// <summary>
        /// Returns the instance's attribute values by name. A quoted value loses its quotes, a
        /// list keeps its commas, and an attribute without a value maps to an empty string.
        /// Example: -Name "di1" -FiltAct 5,10 -Invert gives Name=di1, FiltAct=5,10, Invert="".
        /// </summary>
        public static Dictionary<string, string> Parse(IAstNode astInstance)
        {
            var values = new Dictionary<string, string>();
            foreach (IAstNode astAttrib in astInstance.Children)
            {
                IAstNode astValue = astAttrib.Children.Count > 1 ? astAttrib.Children[1] : null;
                // A name given twice keeps its last value.
                values[astAttrib.Children[0].Value] = astValue == null ? "" : GetText(astValue);
            }
            return values;
        }

        /// <summary>
        /// A token node gives its text; a node with children gives their texts joined by commas.
        /// </summary>
        private static string GetText(IAstNode node)
        {
            if (node.HasChildren)
                return String.Join(",", node.Children.Select(GetText));

            string text = node.Value;
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                return text.Substring(1, text.Length - 2);
            return text;
        }
    }
}
