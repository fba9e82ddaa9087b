/*
 * Switches RAPID move instructions from one tool or work object to another and recalculates the
 * robtargets those instructions use. OnExecute stores the connection and the selected task, then
 * opens a tool control that is given this instance. Adjust collects the task's robtargets and the
 * old and new frame matrices, then makes two passes over the modules. The first pass rewrites
 * instruction arguments and sorts the referenced targets into _toAdjust or _used. The second pass
 * recalculates the declarations of the targets in _toAdjust.
 */
using System;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.UI.Controller;
using RobotStudio.Services.RobApi;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System.Windows.Forms;
using RobotStudio.UI.Rapid.Controls;
using System.Collections.Generic;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using RobotStudio.Services.Rapid;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.API.Internal;
using DRAVEVIO.Robotics.Math;

namespace RobotStudio.UI.Rapid
{
    public class RobtargetAdjust : ControllerCommandHandlerBaseSync
    {
        /// <summary>
        /// When false, the line scanners still sort targets but leave tool and work object names
        /// unchanged.
        /// </summary>
        bool _updateInstruction = false;

        RapidUrl _url;
        RobControllerConnection _conn;

        /// <summary>
        /// Every robtarget of the task, keyed as GetAllRobTargets describes, and rebuilt at the
        /// start of each Adjust.
        /// </summary>
        Dictionary<string, RobSymbol> _robtargets;
        /// <summary>
        /// Targets that appear on a line using the old tool or work object, keyed by their
        /// declaring module and name. Only these targets are recalculated.
        /// </summary>
        Dictionary<string, RobSymbol> _toAdjust;
        /// <summary>
        /// Targets that appear on other lines, with the same keys. A target found in both
        /// dictionaries is reported by CheckConflicts.
        /// </summary>
        Dictionary<string, RobSymbol> _used;

        public string Module { get; set; }
        public string Task { get; set; }

        /// <summary>
        /// Returns true only when the two names differ, neither is empty, each resolves to exactly
        /// one tooldata symbol, and the first elements of the parsed values match as text. Any
        /// error gives false.
        /// </summary>
        public bool CheckTools(string newTool, string oldTool)
        {
            if (newTool != oldTool && !string.IsNullOrEmpty(newTool) && !string.IsNullOrEmpty(oldTool))
            {
                try
                {
                    var newToolSymbols = GetSymbols("tooldata", newTool, RobSymbolType.All);
                    var oldToolSymbols = GetSymbols("tooldata", oldTool, RobSymbolType.All);
                    if (newToolSymbols.Length != 1 || oldToolSymbols.Length != 1) return false;

                    object[] newToolData = RapidExpressionHelper.ToolDataDeclToArray(GetValue(newToolSymbols[0]));
                    object[] oldToolData = RapidExpressionHelper.ToolDataDeclToArray(GetValue(oldToolSymbols[0]));

                    return newToolData[0].ToString() == oldToolData[0].ToString();
                }
                catch { }
            }
            return false;
        }

        private RobSymbol[] GetSymbols(string dataType, string regEx, RobSymbolType type)
        {
            // Needs _conn and _url from OnExecute. The search is recursive and skips builtin and
            // installed symbols, and the name is passed as the pattern. Errors are logged and an
            // empty array is returned.
            string blockUrl = string.Format("RAPID/{0}", _url.TaskName);

            RobSymbol[] Result = new RobSymbol[] { };

            try
            {
                var props = new RobSymbolSearchProperties();
                props.Recursive = true;
                props.BlockUrl = blockUrl;
                props.SymbolTypes = type;
                props.Builtin = false;
                props.Installed = false;
                props.DataType = dataType;
                props.RegEx = regEx;
                Result = _conn.Rapid.SearchSymbols(props).Result;
            }
            catch (Exception exc)
            {
                DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new ExceptionLogMessage(exc.Message, exc));
            }
            return Result;
        }

        private string GetValue(RobSymbol s)
        {
            // Returns only the source text inside the value range of the symbol's declaration,
            // which is what the RapidExpressionHelper parsers take.
            RapidUrl url = new RapidUrl(s.Url);
            RobSymbolDeclarationExtent ext = _conn.Rapid.GetSymbolDeclarationExtent(url.TaskName, url.ModuleName, url).Result;
            return _conn.Rapid.GetTextRange(url.TaskName, url.ModuleName, new RobPosExt(ext.ValueRange.StartPos, ext.ValueRange.EndPos)).Result;
        }

        /// <summary>
        /// Same rules as CheckTools but for wobjdata, and the first three parsed elements must all
        /// match.
        /// </summary>
        public bool CheckWobjs(string newWobj, string oldWobj)
        {
            if (newWobj != oldWobj && !string.IsNullOrEmpty(newWobj) && !string.IsNullOrEmpty(oldWobj))
            {
                try
                {
                    var newWobjec = GetSymbols("wobjdata", newWobj, RobSymbolType.All);
                    var oldWobjec = GetSymbols("wobjdata", oldWobj, RobSymbolType.All);
                    if (newWobjec.Length != 1 || oldWobjec.Length != 1) return false;

                    object[] newWobjData = RapidExpressionHelper.WorkObjectDeclToArray(GetValue(newWobjec[0]));
                    object[] oldWobjData = RapidExpressionHelper.WorkObjectDeclToArray(GetValue(oldWobjec[0]));

                    return  newWobjData[0].ToString() == oldWobjData[0].ToString() &&
                            newWobjData[1].ToString() == oldWobjData[1].ToString() &&
                            newWobjData[2].ToString() == oldWobjData[2].ToString();
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Keys are "module/name" and the plain name, compared case-insensitively. When names
        /// collide, the first one found is kept.
        /// </summary>
        private Dictionary<string, RobSymbol> GetAllRobTargets()
        {
            // For example, p10 declared in modules A and B gives the keys A/p10, B/p10 and p10. A
            // symbol with no module name is stored under its plain name only.
            Dictionary<string, RobSymbol> robs = new Dictionary<string, RobSymbol>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // If the search fails, the dictionary stays empty. A later error keeps the entries
                // added so far.
                RobSymbol[] arr = GetSymbols("robtarget", "", RobSymbolType.Constant | RobSymbolType.Persistent | RobSymbolType.Task);
                foreach (var rob in arr)
                {
                    var url = new RapidUrl(rob.Url);

                    var fullName = !String.IsNullOrEmpty(url.ModuleName) ? url.ModuleName + "/" + rob.Name : rob.Name;

                    if (!robs.Keys.Contains(fullName))
                    {
                        robs.Add(fullName, rob);
                    }
                    if (!robs.Keys.Contains(rob.Name))
                    {
                        robs.Add(rob.Name, rob);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }

            return robs;
        }

        private bool ToolAdjustLine(string mod, string oldTool, string newTool, ref string line)
        {
            try
            {
                bool found = false;

                if (line.Trim().StartsWith("!"))
                    return false;

                // "MoveL p10, v100, fine, tool0\WObj:=wobj1;" splits into "MoveL p10", " v100", "
                // fine" and " tool0\WObj:=wobj1;".
                string[] splitted = line.Split(",".ToCharArray());

                List<RobSymbol> matchingRobs = new List<RobSymbol>();

                for (int i = 0; i < splitted.Length; i++)
                {
                    string str = splitted[i].Trim();

                    // A piece matches when, once trimmed, it equals oldTool ignoring case, either
                    // whole or up to its first '\' or ';'. " tool0\WObj:=wobj1;" matches tool0
                    // through the part before '\'.
                    if (string.Compare(str, oldTool, StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(str.Split('\\')[0].Trim(), oldTool, StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(str.Split(';')[0].Trim(), oldTool, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        if (_updateInstruction)
                        {
                            // oldTool is used as a regular expression pattern, and only its first
                            // match, the tool that starts the argument, is replaced.
                            splitted[i] = new System.Text.RegularExpressions.Regex(oldTool, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant).Replace(splitted[i], newTool, 1);
                        }
                        found = true;
                    }

                    // The target name is the last space-separated word of the piece, cut at '\',
                    // so "MoveL p10" gives p10. The name is tried as mod/p10 first, so a target in
                    // the current module is preferred.
                    str = splitted[i].Trim();

                    int n = str.Split(' ').Length;
                    if (n > 1)
                    {
                        str = str.Split(' ')[n - 1];
                    }
                    str = str.Split('\\')[0].Trim();

                    if (_robtargets.ContainsKey(mod + "/" + str))
                    {
                        matchingRobs.Add(_robtargets[mod + "/" + str]);
                    }
                    else if (_robtargets.ContainsKey(str))
                    {
                        matchingRobs.Add(_robtargets[str]);
                    }
                }

                // This returns true even when _updateInstruction is false, and the rejoined line
                // is then unchanged. The key uses the target's declaring module, which may differ
                // from mod.
                if (found && matchingRobs.Count > 0)
                {
                    line = string.Join(",", splitted);

                    foreach (var rob in matchingRobs)
                    {
                        var url = new RapidUrl(rob.Url);
                        if (!_toAdjust.Keys.Contains(url.ModuleName + "/" + rob.Name))
                        {
                            _toAdjust.Add(url.ModuleName + "/" + rob.Name, rob);
                        }
                    }

                    return true;
                }
                else if (matchingRobs.Count > 0)
                {
                    // Targets that appear on lines without the old tool are recorded here.
                    foreach (var rob in matchingRobs)
                    {
                        var url = new RapidUrl(rob.Url);
                        if (!_used.Keys.Contains(url.ModuleName + "/" + rob.Name))
                        {
                            _used.Add(url.ModuleName + "/" + rob.Name, rob);
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        private bool WobjAdjustLine(string mod, string oldWobj, string newWobj, ref string line)
        {
            try
            {
                bool found = false;

                if (line.Trim().StartsWith("!"))
                    return false;

                string[] splitted = line.Split(",".ToCharArray());

                List<RobSymbol> matchingRobs = new List<RobSymbol>();

                for (int i = 0; i < splitted.Length; i++)
                {
                    string str = splitted[i].Trim();

                    // The search runs on a lowered copy, so "\WObj:=" matches in any case. The
                    // name starts at prop + 6.
                    int prop = str.ToLower().IndexOf("wobj:=");
                    if (prop > 0)
                    {
                        // The name must equal oldWobj, start with oldWobj followed by '\', or
                        // equal oldWobj followed by ';'. In "tool0\WObj:=wobj1;", prop is 6 and
                        // the rest is "wobj1;", which matches wobj1 by the last test.
                        if (string.Compare(str.Substring(prop + 6), oldWobj, StringComparison.InvariantCultureIgnoreCase) == 0 || (str.Length > prop + 6 + oldWobj.Length && (string.Compare(str.Substring(prop + 6, oldWobj.Length + 1), oldWobj + "\\", StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(str.Substring(prop + 6), oldWobj + ";", StringComparison.InvariantCultureIgnoreCase) == 0)))
                        {
                            if (_updateInstruction)
                            {
                                // Only the name right after "wobj:=" is replaced.
                                splitted[i] = System.Text.RegularExpressions.Regex.Replace(splitted[i], "(?<=wobj:=)" + oldWobj, newWobj, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                            }
                            found = true;
                        }
                    }

                    // Target lookup and the sorting into _toAdjust and _used below work as in
                    // ToolAdjustLine.
                    str = splitted[i].Trim();

                    int n = str.Split(' ').Length;
                    if (n > 1)
                    {
                        str = str.Split(' ')[n - 1];
                    }
                    str = str.Split('\\')[0].Trim();

                    if (_robtargets.ContainsKey(mod + "/" + str))
                    {
                        matchingRobs.Add(_robtargets[mod + "/" + str]);
                    }
                    else if (_robtargets.ContainsKey(str))
                    {
                        matchingRobs.Add(_robtargets[str]);
                    }
                }

                if (found && matchingRobs.Count > 0)
                {
                    line = string.Join(",", splitted);
                    
                    foreach (var rob in matchingRobs)
                    {
                        var url = new RapidUrl(rob.Url);
                        if (!_toAdjust.Keys.Contains(url.ModuleName + "/" + rob.Name))
                        {
                            _toAdjust.Add(url.ModuleName + "/" + rob.Name, rob);
                        }
                    }

                    return true;
                }
                else if (matchingRobs.Count > 0)
                {
                    foreach (var rob in matchingRobs)
                    {
                        var url = new RapidUrl(rob.Url);
                        if (!_used.Keys.Contains(url.ModuleName + "/" + rob.Name))
                        {
                            _used.Add(url.ModuleName + "/" + rob.Name, rob);
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        Matrix4 GetToolTransform(string tool)
        {
            // Uses the first symbol returned. An unknown name makes the index throw, and Adjust
            // then stops before opening any module.
            RobSymbol[] tool_symbols = GetSymbols("tooldata", tool, RobSymbolType.All);
            return RapidExpressionHelper.ToolDataDeclToMatrix(GetValue(tool_symbols[0]));
        }

        Matrix4 GetWobjTransform(string wobj)
        {
            RobSymbol[] wobj_symbols = GetSymbols("wobjdata", wobj, RobSymbolType.All);
            // The frame is the user frame times the object frame, both parsed from the same value
            // text.
            return RapidExpressionHelper.WorkObjectDeclToUserFrameMatrix(GetValue(wobj_symbols[0])) *
                   RapidExpressionHelper.WorkObjectDeclToObjectFrameMatrix(GetValue(wobj_symbols[0]));
        }

        private bool ToolAdjustRobtarget(string m, Matrix4 oldM, Matrix4 newM, ref string line, bool wobj)
        {
            try
            {
                if (line.Trim().StartsWith("!"))
                    return false;

                // For "    CONST robtarget p10:=[...];", the text after the keyword, cut at ':'
                // and trimmed, gives p10.
                int pos = line.IndexOf("robtarget");

                if (pos > 0)
                {
                    pos += 9; //len robtarget
                    string rest = line.Substring(pos);
                    rest = rest.Split(':')[0].Trim();

                    // The key uses the module being edited, so a target is recalculated only in
                    // its declaring module, which matches how _toAdjust is keyed.
                    if (_toAdjust.ContainsKey(m + "/" + rest))
                    {
                        // The value is the text after the first '=' up to its first ';', which is
                        // the input RobTargetDeclToMatrix parses.
                        string declaration = line.Split('=')[1].TrimEnd(";".ToCharArray());
                        declaration = declaration.Split(';')[0];
                        Matrix4 T = RapidExpressionHelper.RobTargetDeclToMatrix(declaration);
                        // For a work object, newM × T' = oldM × T. For a tool, T' × inverse(newM)
                        // = T × inverse(oldM). In both cases the pose that combines the target
                        // with its frame stays the same.
                        if (wobj)
                        {
                            T = newM.Inverse() * oldM * T;
                        }
                        else
                        {
                            T = T * oldM.Inverse() * newM;
                        }

                        // The original declaration is passed in so fields not held in the matrix
                        // are kept, and the text after its ";" (a comment) stays.
                        line = line.Split('=')[0] + "=" + RapidExpressionHelper.RobTargetDeclFromMatrix(T, declaration) + ";" + line.Substring(line.IndexOf('=') + 1 + declaration.Length).TrimStart(';');
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                // A queued target whose value cannot be read here is not recalculated; say so.
                DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new ExceptionLogMessage("Target not recalculated: " + line.Trim(), exc));
            }

            return false;
        }

        public async Task Adjust(string oldObj, string newObj, bool UpdateInstruction, bool wobj)
        {
            _updateInstruction = UpdateInstruction;

            // Read fresh on each call, so targets added since an earlier run are found.
            _robtargets = GetAllRobTargets();

            Matrix4 oldM;
            Matrix4 newM;

            // Both matrices are read before any text changes, so an unknown name stops the run
            // before anything is edited.
            if (wobj)
            {
                oldM = GetWobjTransform(oldObj);
                newM = GetWobjTransform(newObj);
            }
            else
            {
                oldM = GetToolTransform(oldObj);
                newM = GetToolTransform(newObj);
            }

            string[] modules;

            // A null OnlyModule means the run is not narrowed to one module, so all modules of the
            // task are processed.
            if (this.OnlyModule == null)
            {
                modules = GetModules();
            }
            else
            {
                modules = new string[] { this.OnlyModule };
            }

            // Reset on each call so targets from an earlier run are not recalculated again.
            _toAdjust = new Dictionary<string, RobSymbol>(StringComparer.OrdinalIgnoreCase);
            _used = new Dictionary<string, RobSymbol>(StringComparer.OrdinalIgnoreCase);

            // First pass. Every module is scanned before any declaration changes, so a target used
            // in one module but declared in another is already queued when the second pass reaches
            // it.
            foreach (var mod in modules)
            {
                string url = "/RAPID/" + _url.TaskName + "/" + mod;
                var te = await RapidEditorPresenter.OpenFromUrl(_conn, url, true);
                // A module that cannot be opened is skipped in both passes.
                if (te != null)
                {
                    string[] arr = te.SyntaxEditor.Text.Split('\n');
                    bool sign = false;

                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (wobj)
                        {
                            sign |= WobjAdjustLine(mod, oldObj, newObj, ref arr[i]);
                        }
                        else
                        {
                            sign |= ToolAdjustLine(mod, oldObj, newObj, ref arr[i]);
                        }
                    }

                    // Text is written back only when some line matched, and setting IsModified
                    // marks the module as changed.
                    if (sign && te != null)
                    {
                        te.SyntaxEditor.Text = string.Join("\n", arr);
                        te.SyntaxEditor.Document.IsModified = true;
                    }
                }
            }

            // Second pass: recalculates the declarations of the targets queued in _toAdjust,
            // module by module.
            foreach (var mod in modules)
            {
                string url = "/RAPID/" + _url.TaskName + "/" + mod;
                var te = await RapidEditorPresenter.OpenFromUrl(_conn, url, true);
                if (te != null)
                {
                    string[] arr = te.SyntaxEditor.Text.Split('\n');
                    bool sign = false;

                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (wobj)
                        {
                            sign |= ToolAdjustRobtarget(mod, oldM, newM, ref arr[i], wobj);
                        }
                        else
                        {
                            sign |= ToolAdjustRobtarget(mod, oldM, newM, ref arr[i], wobj);
                        }
                    }

                    // CheckConflicts returns true, so writing back depends only on sign. Its
                    // messages repeat for each module that is written.
                    if (sign && CheckConflicts() && te != null)
                    {
                        te.SyntaxEditor.Text = string.Join("\n", arr);
                        te.SyntaxEditor.Document.IsModified = true;
                    }
                }
            }
        }

        private bool CheckConflicts()
        {
            // Logs each recalculated target, then warns for each one also found in _used, since
            // its new value affects lines that did not use the old tool or work object.
            foreach (var rob in _toAdjust.Values)
            {
                var url = new RapidUrl(rob.Url);
                DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage("Target: " + rob.Name + " in module " + url.ModuleName + " recalculated!", LogMessageSeverity.Information));
            }

            foreach (var kvp in _toAdjust)
            {
                if (_used.ContainsKey(kvp.Key))
                {
                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(kvp.Value.Name + " is referenced.", LogMessageSeverity.Warning));
                }
            }

            return true;
        }

        protected override void OnExecute(string id, ControllerObjectReference sel, RobControllerConnection conn)
        {
            // Every search uses _conn and the task from _url, so this must run before the other
            // members.
            _conn = conn;
            _url = new RapidUrl(sel.RelativeUrl);
            // Task is taken from the selection. Module is set for a module selection, and is
            // cleared for a task selection so that every module is offered.
            Task = _url.TaskName;

            if (sel.ObjectType == ControllerObjectType.Module)
            {
                Module = _url.ModuleName;
            }
            else
            {
                Module = null;
            }

            DRAVEVIO.Robotics.RobotStudio.ToolControlServices.ShowToolControl(new RobtargetAdjustControl(this), "RobtargetAdjust", "RAPID");
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            // Enabled only for a module or task selection that has a connection. The rest is
            // decided by CheckCtrlAvailability with "UAS_RAPID_EDIT", which fills disabledReason.
            if (sel == null || conn == null)
                return false;
            if (sel.ObjectType != ControllerObjectType.Module &&
                sel.ObjectType != ControllerObjectType.Task)
                return false;

            return ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_EDIT", true, true, false, out disabledReason, false, true);
        }

        /// <summary>
        /// When null, Adjust processes every module of the task. This property is separate from
        /// Module, which OnExecute sets.
        /// </summary>
        public string OnlyModule { get; set; }

        /// <summary>
        /// Lists the module names directly under Task, without recursion.
        /// </summary>
        public string[] GetModules()
        {
            var props = new RobSymbolSearchProperties();
            props.BlockUrl = "RAPID/" + this.Task;
            props.Recursive = false;
            props.SymbolTypes = RobSymbolType.Module;
            return _conn.Rapid.SearchSymbolNames(props).PumpingResult<string[]>();

        }

        /// <summary>
        /// Names of the constant, variable and persistent tooldata anywhere in Task.
        /// </summary>
        public string[] GetTools()
        {
            var props = new RobSymbolSearchProperties()
            {
                DataType = "tooldata",
                BlockUrl = "RAPID/" + Task,
                SymbolTypes = RobSymbolType.Constant | RobSymbolType.Variable | RobSymbolType.Persistent,
                Recursive = true
            };
            return _conn.Rapid.SearchSymbolNames(props).PumpingResult<string[]>();
        }

        /// <summary>
        /// Same search as GetTools, but for wobjdata.
        /// </summary>
        public string[] GetWobjs()
        {
            var props = new RobSymbolSearchProperties()
            {
                DataType = "wobjdata",
                BlockUrl = "RAPID/" + Task,
                SymbolTypes = RobSymbolType.Constant | RobSymbolType.Variable | RobSymbolType.Persistent,
                Recursive = true
            };
            return _conn.Rapid.SearchSymbolNames(props).PumpingResult<string[]>();
        }

        /// <summary>
        /// Applies both rules of ToolAdjustRobtarget at once: T becomes inverse(newW) × oldW × T ×
        /// inverse(oldT) × newT.
        /// </summary>
        private void RecalcRobTarget(ref Matrix4 T, Matrix4 oldT, Matrix4 newT, Matrix4 oldW, Matrix4 newW)
        {
            Matrix4 A = newW.Inverse() * oldW;
            Matrix4 B = T * (oldT.Inverse() * newT);
            T = A * B;
        }
    }
}
