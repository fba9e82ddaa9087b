/*
 * Turns RAPID symbols into small HTML fragments for tooltips and prompts. FormatSymbolHtml
 * dispatches on the symbol's runtime type to one formatter per kind. It prefixes an optional gray
 * help line and wraps the result in a dark-gray span. Help text comes from the symbol itself or,
 * for symbols scoped to /RAPID, from a table loaded once by the static constructor from a
 * localized rapid.alias file. FormatArgs renders parameter lists with alternatives, optional and
 * switch syntax, line wrapping and one bolded parameter.
 */
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid
{
    internal static class RapidStringBuilder
    {
        /// <summary>
        /// Keyed by symbol name, ignoring case; filled only by the static constructor.
        /// </summary>
        private static Dictionary<string, string> _helpTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static RapidStringBuilder()
        {
            try
            {
                // Any failure to find or read the file is logged and leaves the table empty, so
                // built-in symbols simply show no help line.
                var path = AppConfiguration.FindLocalizedFile(Path.Combine(AppConfiguration.DataDirectory, "Help"), "rapid.alias");
                foreach (var line in File.ReadAllLines(path))
                {
                    // Field 0 is the name and field 2 the help text; lines with fewer than three
                    // fields are skipped and, for duplicate names, the first line wins. For
                    // example "Abs|x|Absolute value" maps Abs to "Absolute value".
                    var parts = line.Split('|');
                    if (parts.Length > 2 && !_helpTexts.ContainsKey(parts[0]))
                    {
                        _helpTexts.Add(parts[0], parts[2]);
                    }
                }
            }
            catch (Exception ex)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// paramNum picks the parameter group to bold in procedure and function signatures. Symbol
        /// kinds not handled below return null, which callers treat as nothing to show.
        /// </summary>
        public static string FormatSymbolHtml(RapidSymbol sym, int paramNum = 0)
        {
            string helpText = GetSymbolHelpText(sym);
            // The help text is HTML-escaped and ends with a newline, so the signature starts on
            // the next line.
            string helpBlock = helpText != null ? string.Format("<span style=\"color: gray;\">{0}</span>\n", HtmlContentProvider.Escape(helpText)) : "";

            string s;
            if (sym is RapidSymbolProcedure)
            {
                s = helpBlock + RapidStringBuilder.FormatProcedureHtml((RapidSymbolProcedure)sym, paramNum);
            }
            else if (sym is RapidSymbolFunction)
            {
                s = helpBlock + RapidStringBuilder.FormatFunctionHtml((RapidSymbolFunction)sym, paramNum);
            }
            else if (sym is RapidSymbolTrap)
            {
                s = helpBlock + RapidStringBuilder.FormatTrapHtml((RapidSymbolTrap)sym);
            }
            else if (sym is RapidSymbolParameter)
            {
                s = helpBlock + RapidStringBuilder.FormatParameterHtml((RapidSymbolParameter)sym);
            }
            else if (sym is RapidSymbolDataDeclaration)
            {
                s = helpBlock + RapidStringBuilder.FormatDataDeclarationHtml((RapidSymbolDataDeclaration)sym);
            }
            else if (sym is RapidSymbolRecordType)
            {
                s = helpBlock + RapidStringBuilder.FormatRecordTypeHtml((RapidSymbolRecordType)sym);
            }
            else if (sym is RapidSymbolAtomicType)
            {
                s = helpBlock + RapidStringBuilder.FormatAtomicTypeHtml((RapidSymbolAtomicType)sym);
            }
            else if (sym is RapidSymbolRecordComponent)
            {
                s = helpBlock + RapidStringBuilder.FormatRecordComponentHtml((RapidSymbolRecordComponent)sym);
            }
            else if (sym is RapidSymbolModule)
            {
                s = helpBlock + RapidStringBuilder.FormatModuleHtml((RapidSymbolModule)sym);
            }
            else if (sym is RapidSymbolAlias)
            {
                s = helpBlock + RapidStringBuilder.FormatAliasHtml((RapidSymbolAlias)sym);
            }
            else if (sym is RapidSymbolLabel)
            {
                s = helpBlock + RapidStringBuilder.FormatLabelHtml((RapidSymbolLabel)sym);
            }
            else
            {
                return null;
            }

            // Every formatted result shares this outer span, which sets the default text color.
            return "<span style=\"color: #202020;\">" + s + "</span>";
        }

        public static string GetSymbolHelpText(RapidSymbol sym)
        {
            string result = null;
            // A symbol's own help text takes precedence; the table is consulted only for symbols
            // whose scope is /RAPID, otherwise the result is null.
            if (sym.HelpText != null)
            {
                result = sym.HelpText;
            }
            else if ((string)sym.ScopeUrl == "/RAPID")
            {
                _helpTexts.TryGetValue(sym.Name, out result);
            }

            return result;
        }

        private static string FormatModuleHtml(RapidSymbolModule sym)
        {
            return string.Format(
                "<span style=\"color: blue;\">MODULE</span> {0}",
                sym.Name);
        }

        private static string FormatProcedureHtml(RapidSymbolProcedure sym, int boldParamNum)
        {
            string args = FormatArgs(sym.Parameters, boldParamNum);
            // Local routines are prefixed so the tip shows their restricted visibility.
            string kind = sym.Local ? "LOCAL PROC" : "PROC";
            return string.Format(
                "<span style=\"color: blue;\">{0}</span> {1}({2})",
                kind, sym.Name, args);
        }

        private static string FormatFunctionHtml(RapidSymbolFunction sym, int boldParamNum)
        {
            string args = FormatArgs(sym.Parameters, boldParamNum);
            string kind = sym.Local ? "LOCAL FUNC" : "FUNC";

            // Functions show their return type between the keyword and the name, as in "FUNC num
            // f(...)".
            return string.Format(
                "<span style=\"color: blue;\">{0}</span> {1} {2}({3})",
                kind, sym.DataType, sym.Name, args);
        }

        private static string FormatTrapHtml(RapidSymbolTrap sym)
        {
            string kind = sym.Local ? "LOCAL TRAP" : "TRAP";

            return string.Format(
                "<span style=\"color: blue;\">{0}</span> {1}",
                kind, sym.Name);
        }

        private static string FormatArgs(List<RapidSymbolParameter> list, int boldParamNum)
        {
            // A null list gives a "..." placeholder, while an empty list gives an empty string.
            if (list == null)
                return "...";

            StringBuilder sb = new StringBuilder();

            int lastLineBreak = 0;

            // Parameters sharing a ParameterNum are alternatives for one slot and are joined with
            // " | "; groups keep the order in which they first appear.
            foreach (var group in list.GroupBy(p => p.ParameterNum))
            {
                int groupCount = group.Count();

                var paramList = group.ToList();
                var param0 = paramList[0];

                // A required non-switch group is preceded by ", ", while optional and switch
                // groups get a plain space. For example, required num a (1), optional num b (2)
                // and switch c (3) give "num a [\b:=num] [\c]".
                if (sb.Length > 0)
                {
                    if (param0.Required && param0.DataType != "switch")
                        sb.Append(", ");
                    else
                        sb.Append(" ");
                }

                // The length check runs before the group is appended, so a line can grow past 80
                // characters before the next group moves to a new, indented line.
                if (sb.Length - lastLineBreak > 80)
                {
                    sb.Append("\n     ");
                    lastLineBreak = sb.Length;
                }

                // Bold wraps the whole group, alternatives included.
                if (group.Key == boldParamNum)
                    sb.Append("<b>");

                // INOUT is taken from the first alternative only.
                if (param0.TransferMode.HasFlag(RobSymbolTransferMode.InOut))
                  sb.Append("INOUT ");

                foreach (var item in paramList)
                {
                    // Array parameters get a "{}" suffix regardless of how many dimensions they
                    // have.
                    string dim = item.NumDimensions > 0 ? "{}" : "";

                    if (item != param0)
                    {
                        sb.Append(" | ");
                    }

                    // Switches show only their name in brackets; optional values use the
                    // name:=type form.
                    if (item.DataType == "switch")
                    {
                        // Optional switch parameter
                        sb.Append(string.Format("[\\{0}]", item.Name));
                    }
                    else if (item.Required)
                    {
                        // Required parameter
                        sb.Append(string.Format("{0} {1}{2}", item.DataType, item.Name, dim));
                    }
                    else
                    {
                        // Optional parameter
                        sb.Append(string.Format("[\\{0}:={1}{2}]", item.Name, item.DataType, dim));
                    }
                }

                if (group.Key == boldParamNum)
                    sb.Append("</b>");
            }

            return sb.ToString();
        }

        private static string FormatDataDeclarationHtml(RapidSymbolDataDeclaration sym)
        {
            // Declarations whose URL contains "/FOR#" are shown as FOR loop variables, without
            // type or kind.
            if (sym.Url.Url.Contains("/FOR#"))
            {
                return string.Format(
                  "<span style=\"color: blue;\">{0}</span> {1}",
                  "FOR",
                  sym.Name);
            }
            string dim = sym.NumDimensions > 0 ? "{}" : "";
            string local = sym.Local ? "LOCAL " : "";
            // Kinds not listed here add no keyword after the optional LOCAL prefix.
            switch (sym.Kind)
            {
                case RapidSymbolDataDeclarationKind.Variable:
                    local += "VAR";
                    break;
                case RapidSymbolDataDeclarationKind.TaskVariable:
                    local += "TASK VAR";
                    break;
                case RapidSymbolDataDeclarationKind.Constant:
                    local += "CONST";
                    break;
                case RapidSymbolDataDeclarationKind.Persistent:
                    local += "PERS";
                    break;
                case RapidSymbolDataDeclarationKind.TaskPersistent:
                    local += "TASK PERS";
                    break;
            }
            return string.Format("<span style=\"color: blue;\">{0}</span> {1} {2}{3}",
                local, sym.DataType, sym.Name, dim);
        }

        private static string FormatParameterHtml(RapidSymbolParameter sym)
        {
            string tm = "";
            // Only the first matching flag in the order Ref, Persistent, InOut is shown; with none
            // set the mode text is empty.
            if (sym.TransferMode.HasFlag(RobSymbolTransferMode.Ref))
            {
                tm = " VAR";
            }
            else if (sym.TransferMode.HasFlag(RobSymbolTransferMode.Persistent))
            {
                tm = " PERS";
            }
            else if (sym.TransferMode.HasFlag(RobSymbolTransferMode.InOut))
            {
                tm = " INOUT";
            }
            string dim = sym.NumDimensions > 0 ? "{}" : "";
            // The leading space in the mode text separates it from the localized parameter label.
            return string.Format("({0})<span style=\"color: blue;\">{1}</span> {2} {3}{4}",
                Resource.Parameter, tm,
                sym.DataType, sym.Name, dim);
        }

        private static string FormatRecordTypeHtml(RapidSymbolRecordType sym)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<span style=\"color: blue;\">");
            if (sym.Local)
                sb.Append("LOCAL ");
            sb.Append(string.Format("RECORD</span> {0}\n", sym.Name));

            // When the components are unknown, a "..." line stands in for them.
            if (sym.Components != null)
            {
                foreach (var comp in sym.Components)
                {
                    sb.Append(string.Format("    {0} {1};\n", comp.DataType, comp.Name));
                }
            }
            else
            {
                sb.Append("...\n");
            }

            sb.Append("<span style=\"color: blue;\">ENDRECORD</span>");

            return sb.ToString();
        }

        private static string FormatRecordComponentHtml(RapidSymbolRecordComponent sym)
        {
            // Components are shown qualified by their record, as "type Record.Component".
            return string.Format("{0} {1}.{2}", sym.DataType, sym.RecordType.Name, sym.Name);
        }

        private static string FormatAtomicTypeHtml(RapidSymbolAtomicType sym)
        {
            return string.Format(
                "<span style=\"color: blue;\">({0})</span> {1}", 
                Resource.RapidSymbolAtomicType,
                sym.Name);
        }

        private static string FormatAliasHtml(RapidSymbolAlias sym)
        {
            return string.Format(
              "<span style=\"color: blue;\">{0}</span> {1} {2}",
              sym.Local ? "LOCAL ALIAS" : "ALIAS",
              sym.DataType,
              sym.Name);
        }

        private static string FormatLabelHtml(RapidSymbolLabel sym)
        {
            return string.Format(
              "<span style=\"color: blue;\">(label)</span> {0}",
              sym.Name);
        }
    }
}
