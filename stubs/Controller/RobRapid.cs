// Stand-in for the robot controller connection API (a device): the RAPID part of the connection.
// It keeps tasks, modules, program names, pointers, breakpoints and execution state in memory
// (in the retained tasks) and reads or writes module files. It runs no program: starting a task
// only marks it running. It understands RAPID only as far as module, routine and data
// declaration lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    /// <summary>
    /// Most methods look up the task through GetTask and, where needed, the module through
    /// GetModule, both reading the connection's retained RAPID state and throwing a
    /// symbol-not-found error when the name is unknown; they then return an already-completed Task.
    /// Program pointer, routine and position lookups scan module text line by line with the header
    /// patterns, and positions are one-based line and column, converted to and from string offsets
    /// by ToOffset and ToPos. Creating, loading, unloading and rewriting modules raise the task's
    /// structural change count or the module's change count, and report a pair of change records
    /// through OnRapidChange to the subscriptions that SubscribeOnChange and SubscribeOnTaskChange
    /// register. Loading or unloading a program first removes every non-system module, clears the
    /// pointer and sets the task Ready.
    /// </summary>
    public class RobRapid
    {
        private const string EntryPoint = "main";
        private static readonly Regex RoutineHeader = new Regex(@"^[ \t]*(?:LOCAL[ \t]+)?(?:PROC|TRAP|FUNC[ \t]+\w+)[ \t]+(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex DataDeclaration = new Regex(@"^[ \t]*(?:LOCAL[ \t]+)?(?:TASK[ \t]+)?(CONST|VAR|PERS)[ \t]+(\w+)[ \t]+(\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex ModuleHeader = new Regex(@"^[ \t]*MODULE[ \t]+(\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private readonly RobControllerConnection _conn;

        internal RobRapid(RobControllerConnection conn)
        {
            _conn = conn;
        }

        // The spy (profiler) log file while the spy runs, else null.
        public string SpyFile { get; private set; }

        private RobRetainedRapid Retained
        {
            get { return _conn.Retained.Rapid; }
        }

        // ---- Tasks and execution ----

        public Task<RobTaskPanelItem[]> GetTaskPanel()
        {
            return Task.FromResult(Retained.TaskPanel.ToArray());
        }

        public Task SetTaskSelectionState(string taskName, RobTaskSelectionState state)
        {
            GetTask(taskName).SelectionState = state;
            return Done();
        }

        public Task<RobExecutionState> GetTaskExecutionState(string taskName)
        {
            return Task.FromResult(GetTask(taskName).ExecutionState);
        }

        public Task SetExecutionCycle(RobRapidExecutionCycle cycle)
        {
            Retained.ExecutionCycle = cycle;
            return Done();
        }

        // A task without a program pointer starts from main. Continuous execution leaves the task
        // running; a step leaves it stopped. The remaining options are not used here.
        public Task StartExecution(string taskName, RobRegainMode regainMode, RobExecutionMode executionMode, int cycles,
            bool option1, bool stopAtBreakpoints, bool option2)
        {
            var task = GetTask(taskName);
            if (task.PCP == null)
            {
                task.PCP = FindRoutine(task, EntryPoint);
            }
            Retained.ExecutionMode = executionMode;
            task.ExecutionState = executionMode == RobExecutionMode.Continuous ? RobExecutionState.Running : RobExecutionState.Stopped;
            return Done();
        }

        public Task StopExecution(string taskName, RobStopMode stopMode, bool option)
        {
            var task = GetTask(taskName);
            if (task.ExecutionState == RobExecutionState.Running)
            {
                task.ExecutionState = RobExecutionState.Stopped;
            }
            return Done();
        }

        public Task StartRapidSpy(string fileName)
        {
            SpyFile = fileName;
            return Done();
        }

        public Task StopRapidSpy()
        {
            SpyFile = null;
            return Done();
        }

        public Task<RobRapidError> Build(string taskName)
        {
            return Task.FromResult(GetTask(taskName).BuildErrors.Any() ? RobRapidError.ERR_SEMANTIC : RobRapidError.ERR_NONE);
        }

        public Task<RobBuildErrorMsg[]> GetLastBuildErrors(string taskName)
        {
            return Task.FromResult(GetTask(taskName).BuildErrors.ToArray());
        }

        // ---- Program pointer ----

        public Task<RobPCP> GetProgramPointerPosition(string taskName)
        {
            return Task.FromResult(GetTask(taskName).PCP);
        }

        public Task<string> GetProductionEntryPoint(string taskName)
        {
            GetTask(taskName);
            return Task.FromResult(EntryPoint);
        }

        public Task ResetPCP(string taskName)
        {
            return SetProgramPointerToRoutine(taskName, EntryPoint);
        }

        public Task SetProgramPointerToRoutine(string taskName, string routineName)
        {
            var task = GetTask(taskName);
            var pcp = FindRoutine(task, routineName);
            if (pcp == null)
            {
                throw NotFound(routineName);
            }
            SetPointer(task, pcp);
            return Done();
        }

        // The URL names the routine's module, e.g. "/RAPID/T_ROB1/MainModule/main".
        public Task SetProgramPointerToRoutineByUrl(string taskName, string routineUrl)
        {
            var task = GetTask(taskName);
            string[] parts = RobControllerConnection.SplitUrl(routineUrl);
            if (parts.Length < 4)
            {
                throw NotFound(routineUrl);
            }
            var module = GetModule(task, parts[2]);
            var pcp = FindRoutine(task, parts[3], module);
            if (pcp == null)
            {
                throw NotFound(routineUrl);
            }
            SetPointer(task, pcp);
            return Done();
        }

        public Task SetProgramPointerToPosition(string taskName, string moduleName, RobPos pos)
        {
            var task = GetTask(taskName);
            var module = GetModule(task, moduleName);
            string[] lines = module.Text.Split('\n');
            if (pos.Line < 1 || pos.Line > lines.Length)
            {
                throw new RobApiException((int)RobResult.ProgramPointerCannotBeMovedHere, "The program pointer cannot be moved here.");
            }
            string routine = null;
            for (int i = pos.Line - 1; i >= 0 && routine == null; i--)
            {
                var m = RoutineHeader.Match(lines[i]);
                if (m.Success)
                {
                    routine = m.Groups[1].Value;
                }
            }
            SetPointer(task, new RobPCP(module.Name, routine, new RobPosExt(pos, pos)));
            return Done();
        }

        // Only the current frame (1) is known: the routine at the program pointer.
        public Task<RobActivationRecord> GetActivationRecord(string taskName, int frame)
        {
            var pcp = GetTask(taskName).PCP;
            if (frame != 1 || pcp == null)
            {
                return Task.FromResult<RobActivationRecord>(null);
            }
            return Task.FromResult(new RobActivationRecord
            {
                PCP = pcp.Range,
                RoutineUrl = "RAPID/" + GetTask(taskName).Name + "/" + pcp.ModuleName + "/" + pcp.RoutineName,
                ExecutionLevel = 0
            });
        }

        // ---- Breakpoints (one per line) ----

        public Task ToggleBreakpoint(string taskName, string moduleName, RobPos pos)
        {
            var module = GetModule(GetTask(taskName), moduleName);
            if (module.Breakpoints.RemoveAll(b => b.Line == pos.Line) == 0)
            {
                module.Breakpoints.Add(pos);
            }
            return Done();
        }

        public Task ClearBreakpoint(string taskName, string moduleName, RobPos pos)
        {
            GetModule(GetTask(taskName), moduleName).Breakpoints.RemoveAll(b => b.Line == pos.Line);
            return Done();
        }

        // ---- Programs ----

        public Task<string> GetProgramName(string taskName)
        {
            return Task.FromResult(GetTask(taskName).ProgramName);
        }

        public Task SetProgramName(string taskName, string programName)
        {
            GetTask(taskName).ProgramName = programName;
            return Done();
        }

        // Writes the program modules into the folder, with a program file that lists them.
        public Task SaveProgram(string taskName, string path)
        {
            var task = GetTask(taskName);
            if (string.IsNullOrEmpty(task.ProgramName))
            {
                throw new RobApiException(RobHResult.CfgTaskNotDefined, "The task has no program name.");
            }
            string folder = _conn.ResolveFile(path);
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            foreach (var module in task.Modules.Where(m => !m.Attributes.HasFlag(RobModuleAttributes.Sys)))
            {
                string file = module.Name + ".mod";
                File.WriteAllText(Path.Combine(folder, file), module.Text);
                files.Add(file);
            }
            File.WriteAllLines(Path.Combine(folder, task.ProgramName + ".pgf"), files);
            return Done();
        }

        // Loads the modules that the program file lists, one file per line beside it, in place of
        // the program.
        public Task LoadProgram(string taskName, string fileName, RobRapidLoadMode loadMode, bool option)
        {
            var task = GetTask(taskName);
            string local = _conn.ResolveFile(fileName);
            string[] files = File.ReadAllLines(local).Where(l => l.Trim().Length > 0).ToArray();
            UnloadProgramModules(task);
            foreach (string file in files)
            {
                LoadModule(task, Path.Combine(Path.GetDirectoryName(local), file.Trim()), true);
            }
            task.ProgramName = Path.GetFileNameWithoutExtension(local);
            return Done();
        }

        // An old-style program: one file, loaded as one module in place of the program.
        public Task LoadS4Program(string taskName, string fileName)
        {
            var task = GetTask(taskName);
            string local = _conn.ResolveFile(fileName);
            UnloadProgramModules(task);
            LoadModule(task, local, true);
            task.ProgramName = Path.GetFileNameWithoutExtension(local);
            return Done();
        }

        public Task UnloadProgram(string taskName)
        {
            var task = GetTask(taskName);
            UnloadProgramModules(task);
            task.ProgramName = "";
            return Done();
        }

        // ---- Modules ----

        public Task<string> GetModuleText(string taskName, string moduleName)
        {
            return Task.FromResult(GetModule(GetTask(taskName), moduleName).Text);
        }

        // url: "/RAPID/<task>/<module>".
        public Task<string> GetModuleText(string url)
        {
            string[] parts = RobControllerConnection.SplitUrl(url);
            if (parts.Length < 3)
            {
                throw NotFound(url);
            }
            return GetModuleText(parts[1], parts[2]);
        }

        // Writes new module text; returns the module's new change count.
        public Task<int> SetModuleText(string taskName, string moduleName, string text)
        {
            var task = GetTask(taskName);
            var module = GetModule(task, moduleName);
            module.Text = text;
            module.ChangeCount++;
            _conn.OnRapidChange(new RobRapidChangeData(RobRapidChangeType.ModuleCount, task.Name, module.Name, module.ChangeCount),
                new RobRapidChangeData(RobRapidChangeType.RoutineUpdate, task.Name, module.Name, module.ChangeCount));
            return Task.FromResult(module.ChangeCount);
        }

        public Task<RobModuleAttributes> GetModuleAttributes(string taskName, string moduleName)
        {
            return Task.FromResult(GetModule(GetTask(taskName), moduleName).Attributes);
        }

        public Task<int> GetChangeCount(string taskName, string moduleName)
        {
            return Task.FromResult(GetModule(GetTask(taskName), moduleName).ChangeCount);
        }

        public Task<int> GetTaskStructuralChangeCount(string taskName)
        {
            return Task.FromResult(GetTask(taskName).StructuralChangeCount);
        }

        public Task CreateEmptyModule(string taskName, string moduleName, RobModuleAttributes attributes)
        {
            var task = GetTask(taskName);
            if (task.ExecutionState == RobExecutionState.Running)
            {
                throw new RobApiException(RobHResult.CONTROLLER_E_EXEC_STATE, "The task is running.");
            }
            if (task.FindModule(moduleName) != null)
            {
                throw new RobApiException(RobHResult.RAPID_MODULE_EXISTS, "The module exists: " + moduleName);
            }
            AddLoadedModule(task, new RobModule(moduleName, "MODULE " + moduleName + "\r\nENDMODULE\r\n", attributes));
            return Done();
        }

        // Loads a module file (local, or "ctrl:" for a controller file). The module takes the name
        // in its MODULE line, else the file name; a .sys file gives a system module. Returns the
        // module name as Item1.
        public Task<Tuple<string>> LoadModuleFile(string taskName, string fileName, bool replace)
        {
            var task = GetTask(taskName);
            return Task.FromResult(Tuple.Create(LoadModule(task, _conn.ResolveFile(fileName), replace).Name));
        }

        public Task SaveModule(string taskName, string moduleName, string fileName)
        {
            var module = GetModule(GetTask(taskName), moduleName);
            string local = _conn.ResolveFile(fileName);
            string folder = Path.GetDirectoryName(local);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(local, module.Text);
            return Done();
        }

        // The persistent values are always in step here.
        public Task<bool> TrySyncPers(string taskName, string moduleName)
        {
            return Task.FromResult(true);
        }

        // The first place at or after start (one-based) where the text occurs, ignoring case;
        // (0, 0) when it does not.
        public Task<RobPos> SearchText(string taskName, string moduleName, RobPos start, string text)
        {
            string moduleText = GetModule(GetTask(taskName), moduleName).Text;
            int index = moduleText.IndexOf(text, ToOffset(moduleText, start), StringComparison.OrdinalIgnoreCase);
            return Task.FromResult(index < 0 ? new RobPos(0, 0) : ToPos(moduleText, index));
        }

        // The text from range.StartPos up to (not including) range.EndPos.
        public Task<string> GetTextRange(string taskName, string moduleName, RobPosExt range)
        {
            string text = GetModule(GetTask(taskName), moduleName).Text;
            int start = ToOffset(text, range.StartPos);
            int end = Math.Max(start, ToOffset(text, range.EndPos));
            return Task.FromResult(text.Substring(start, end - start));
        }

        // ---- Symbols: tasks, modules, and the data declared on a line of their own ----

        public Task<RobSymbol> GetSymbol(string url)
        {
            string[] parts = RobControllerConnection.SplitUrl(url);
            var task = parts.Length >= 2 ? Retained.Tasks[parts[1]] : null;
            if (task == null || parts.Length > 3)
            {
                return Task.FromResult<RobSymbol>(null);
            }
            if (parts.Length == 2)
            {
                return Task.FromResult(new RobSymbol(task.Name, "/RAPID/" + task.Name));
            }
            var module = task.FindModule(parts[2]);
            return Task.FromResult(module == null ? null : new RobSymbol(module.Name, "/RAPID/" + task.Name + "/" + module.Name));
        }

        // Modules of the task named in BlockUrl (or of all tasks) whose names match RegEx, and the
        // data of the kinds in SymbolTypes and of DataType declared in the block.
        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties props)
        {
            var found = new List<RobSymbol>();
            string[] parts = RobControllerConnection.SplitUrl(props.BlockUrl);
            foreach (var task in parts.Length >= 2 ? Retained.Tasks.Where(t => string.Equals(t.Name, parts[1], StringComparison.OrdinalIgnoreCase)) : Retained.Tasks)
            {
                foreach (var module in task.Modules.Where(m => parts.Length < 3 || string.Equals(m.Name, parts[2], StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (Match m in DataDeclaration.Matches(module.Text))
                    {
                        var kind = (RobSymbolType)Enum.Parse(typeof(RobSymbolType), m.Groups[1].Value.ToUpperInvariant() == "CONST" ? "Constant" : m.Groups[1].Value.ToUpperInvariant() == "VAR" ? "Variable" : "Persistent");
                        if (props.SymbolTypes.HasFlag(kind) && (string.IsNullOrEmpty(props.DataType) || string.Equals(props.DataType, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                            && (string.IsNullOrEmpty(props.RegEx) || Regex.IsMatch(m.Groups[3].Value, "^(?:" + props.RegEx + ")$", RegexOptions.IgnoreCase)))
                        {
                            found.Add(new RobDataSymbol(m.Groups[3].Value, "/RAPID/" + task.Name + "/" + module.Name + "/" + m.Groups[3].Value, m.Groups[2].Value));
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(props.DataType) && props.SymbolTypes.HasFlag(RobSymbolType.Module) && parts.Length <= 2)
            {
                var tasks = parts.Length == 2 ? Retained.Tasks.Where(t => string.Equals(t.Name, parts[1], StringComparison.OrdinalIgnoreCase)) : Retained.Tasks;
                foreach (var task in tasks)
                {
                    foreach (var module in task.Modules)
                    {
                        if (string.IsNullOrEmpty(props.RegEx) || Regex.IsMatch(module.Name, "^(?:" + props.RegEx + ")$", RegexOptions.IgnoreCase))
                        {
                            found.Add(new RobSymbol(module.Name, "/RAPID/" + task.Name + "/" + module.Name));
                        }
                    }
                }
            }
            return Task.FromResult(found.ToArray());
        }

        public async Task<string[]> SearchSymbolNames(RobSymbolSearchProperties props)
        {
            return (await SearchSymbols(props)).Select(s => s.Name).ToArray();
        }

        // The value of the declaration: from after ":=" to before ";".
        public Task<RobSymbolDeclarationExtent> GetSymbolDeclarationExtent(string taskName, string moduleName, string url)
        {
            string text = GetModule(GetTask(taskName), moduleName).Text;
            string name = RobControllerConnection.SplitUrl(url).Last();
            var m = DataDeclaration.Matches(text).Cast<Match>().FirstOrDefault(d => string.Equals(d.Groups[3].Value, name, StringComparison.OrdinalIgnoreCase));
            int start = m == null ? -1 : text.IndexOf(":=", m.Index + m.Length);
            int end = start < 0 ? -1 : text.IndexOf(';', start);
            if (end < 0)
            {
                throw NotFound(url);
            }
            return Task.FromResult(new RobSymbolDeclarationExtent { ValueRange = new RobPosExt(ToPos(text, start + 2), ToPos(text, end)) });
        }

        // ---- Subscriptions ----

        // Module loads and removals (TaskCount) and text changes (ModuleCount) of any task.
        public Task<uint> SubscribeOnChange(Action<RobControllerConnection, RobRapidChangeData> callback)
        {
            return Task.FromResult(_conn.AddSubscription(new RobControllerConnection.Subscription { ChangeCallback = callback }));
        }

        // Module loads (ModuleUpdate), removals (ModuleDelete) and text changes (RoutineUpdate) of one task.
        public Task<uint> SubscribeOnTaskChange(string taskName, Action<RobRapidChangeData> callback)
        {
            return Task.FromResult(_conn.AddSubscription(new RobControllerConnection.Subscription { TaskName = taskName, TaskChangeCallback = callback }));
        }

        // ---- Helpers ----

        internal RobRetainedRapidTask GetTask(string taskName)
        {
            var task = Retained.Tasks[taskName];
            if (task == null)
            {
                throw NotFound(taskName);
            }
            return task;
        }

        private static RobModule GetModule(RobRetainedRapidTask task, string moduleName)
        {
            var module = task.FindModule(moduleName);
            if (module == null)
            {
                throw NotFound(moduleName);
            }
            return module;
        }

        private static RobApiException NotFound(string name)
        {
            return new RobApiException(RobHResult.RAPID_SYMBOL_NOT_FOUND, "Not found: " + name);
        }

        private static Task Done()
        {
            return Task.FromResult(0);
        }

        // Setting the pointer leaves a task that is not running stopped.
        private static void SetPointer(RobRetainedRapidTask task, RobPCP pcp)
        {
            task.PCP = pcp;
            if (task.ExecutionState != RobExecutionState.Running)
            {
                task.ExecutionState = RobExecutionState.Stopped;
            }
        }

        // The header line of the routine in the given module, or in any module of the task.
        private static RobPCP FindRoutine(RobRetainedRapidTask task, string routineName, RobModule inModule = null)
        {
            foreach (var module in inModule != null ? new[] { inModule } : task.Modules.ToArray())
            {
                string[] lines = module.Text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    var m = RoutineHeader.Match(lines[i]);
                    if (m.Success && string.Equals(m.Groups[1].Value, routineName, StringComparison.OrdinalIgnoreCase))
                    {
                        var pos = new RobPos(i + 1, lines[i].Length - lines[i].TrimStart().Length + 1);
                        return new RobPCP(module.Name, m.Groups[1].Value, new RobPosExt(pos, pos));
                    }
                }
            }
            return null;
        }

        private RobModule LoadModule(RobRetainedRapidTask task, string localFile, bool replace)
        {
            if (!File.Exists(localFile))
            {
                throw new RobApiException((int)RobApiResult.NoFile, "File not found: " + localFile);
            }
            string text = File.ReadAllText(localFile);
            var header = ModuleHeader.Match(text);
            string name = header.Success ? header.Groups[1].Value : Path.GetFileNameWithoutExtension(localFile);
            var attributes = string.Equals(Path.GetExtension(localFile), ".sys", StringComparison.OrdinalIgnoreCase) ? RobModuleAttributes.Sys : RobModuleAttributes.None;
            var existing = task.FindModule(name);
            if (existing == null)
            {
                return AddLoadedModule(task, new RobModule(name, text, attributes));
            }
            if (!replace)
            {
                throw new RobApiException(RobHResult.RAPID_MODULE_EXISTS, "The module exists: " + name);
            }
            existing.Attributes = attributes;
            SetModuleText(task.Name, existing.Name, text);
            return existing;
        }

        private RobModule AddLoadedModule(RobRetainedRapidTask task, RobModule module)
        {
            task.Modules.Add(module);
            task.StructuralChangeCount++;
            _conn.OnRapidChange(new RobRapidChangeData(RobRapidChangeType.TaskCount, task.Name, module.Name, task.StructuralChangeCount),
                new RobRapidChangeData(RobRapidChangeType.ModuleUpdate, task.Name, module.Name, module.ChangeCount));
            return module;
        }

        // Removes the program (all but the system modules); the task has no pointer afterwards.
        private void UnloadProgramModules(RobRetainedRapidTask task)
        {
            foreach (var module in task.Modules.Where(m => !m.Attributes.HasFlag(RobModuleAttributes.Sys)).ToArray())
            {
                task.Modules.Remove(module);
                task.StructuralChangeCount++;
                _conn.OnRapidChange(new RobRapidChangeData(RobRapidChangeType.TaskCount, task.Name, module.Name, task.StructuralChangeCount),
                    new RobRapidChangeData(RobRapidChangeType.ModuleDelete, task.Name, module.Name, module.ChangeCount));
            }
            task.PCP = null;
            task.ExecutionState = RobExecutionState.Ready;
        }

        private static int ToOffset(string text, RobPos pos)
        {
            int offset = 0;
            for (int line = 1; line < pos.Line && offset < text.Length; line++)
            {
                int next = text.IndexOf('\n', offset);
                offset = next < 0 ? text.Length : next + 1;
            }
            return Math.Min(text.Length, offset + Math.Max(0, pos.Column - 1));
        }

        private static RobPos ToPos(string text, int offset)
        {
            int lineStart = text.LastIndexOf('\n', Math.Max(0, offset - 1)) + 1;
            if (offset == 0)
            {
                lineStart = 0;
            }
            int line = text.Take(lineStart).Count(c => c == '\n') + 1;
            return new RobPos(line, offset - lineStart + 1);
        }
    }
}
