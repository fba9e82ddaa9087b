/*
 * Presents the data declarations of one module as a sortable view-model, grouped by data type, for
 * a grid-style editor. Initialize forces a first Update. Update takes the task's current symbol
 * table, finds or opens the module's code document, and reconciles the existing type and
 * declaration view-models in place against the parsed declarations rather than rebuilding them.
 * Parse notifications from the task context only set a flag, so a later Update without force does
 * nothing until a reparse has happened. Record types are flattened into dotted component columns;
 * with Euler display on, each orient component becomes three angle columns instead of four
 * quaternion fields.
 */
namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Windows.Media;
    using DRAVEVIO.Robotics.RobotStudio;
    using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
    using DRAVEVIO.Robotics.RobotStudio.Environment;
    using DRAVEVIOInternal.GUISupport;
    using ActiproSoftware.Text;
    using ActiproSoftware.Text.Parsing;
    using RobotStudio.Services.Rapid;
    using RobotStudio.Services.Rapid.Language;

    public class VmRapidDataEditor : ViewModelBase
    {
        /// <summary>
        /// Supplies the symbol table, task URL, controller connection and parse notifications; the
        /// constructor subscribes to its ParseDataChanged event.
        /// </summary>
        private RapidTaskContext _taskCtx;
        /// <summary>
        /// Snapshot taken at the start of each Update and used by every type lookup here, so it
        /// stays null until the first Update runs.
        /// </summary>
        private RapidSymbolTable _symTable;
        /// <summary>
        /// Stays true until the first reconcile that succeeds; IsEmpty reports false while it is
        /// set, so no empty state shows before data has loaded.
        /// </summary>
        private bool _init = true;
        /// <summary>
        /// Set by the parse event and by any reconcile that could not apply the parse data, so the
        /// next non-forced Update does its work.
        /// </summary>
        private bool _parseDataChanged;

        /// <summary>
        /// These are the types currently listed; _urlToType indexes the same objects by data type
        /// URL, so both must always be changed together.
        /// </summary>
        private readonly ObservableCollection<VmRapidDataType> _types = new ObservableCollection<VmRapidDataType>();
        private readonly Dictionary<string, VmRapidDataType> _urlToType = new Dictionary<string, VmRapidDataType>();
        /// <summary>
        /// When null, Update opens no document and only prunes types that have no declarations.
        /// </summary>
        private string _moduleName;

        private bool _hasErrors;
        /// <summary>
        /// Set only in Update: true when the module's parse data has errors and the editor is not
        /// empty.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _hasErrors;
            }

            // Notifies only on a real change, so bindings are not refreshed for repeated
            // assignments.
            private set
            {
                if (_hasErrors != value)
                {
                    _hasErrors = value;
                    Notify("HasErrors");
                }
            }
        }

        private bool _hasOrientTypes;
        /// <summary>
        /// True when any type declared in the module contains an orient component at any depth;
        /// TryUpdateDeclaration relaxes its count check when this and Euler display are both on.
        /// </summary>
        public bool HasOrientTypes
        {
            get
            {
                return _hasOrientTypes;
            }

            private set
            {
                if (_hasOrientTypes != value)
                {
                    _hasOrientTypes = value;
                    Notify("HasOrientTypes");
                }
            }
        }

        /// <summary>
        /// Fixed at construction; when true, components of the built-in orient type are shown as
        /// three Euler ZYX angles.
        /// </summary>
        private bool _quaternionsAsEuler;

        /// <summary>
        /// URLs of declarations reported unused, compared ignoring case; they are kept apart from
        /// the view-models so that rows created later still pick up the flag.
        /// </summary>
        private HashSet<string> _unusedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public VmRapidDataEditor(RapidTaskContext taskCtx, string moduleName, bool quatAsEuler)
        {
            _taskCtx = taskCtx;
            _moduleName = moduleName;
            _quaternionsAsEuler = quatAsEuler;

            // The view sorts by Name, so the insertion order of _types does not affect what the
            // grid shows.
            Types = CollectionViewSource.GetDefaultView(_types);
            Types.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            // The handler only sets a flag; the actual work waits for the next Update.
            taskCtx.ParseDataChanged += new Action<RapidTaskContext, ICodeDocument>(taskCtx_ParseDataChanged);
        }

        /// <summary>
        /// Forces the first Update regardless of the parse flag; exceptions are logged and not
        /// rethrown, so a failed open leaves an empty editor.
        /// </summary>
        public async Task Initialize()
        {
            try
            {
                await Update(force: true);
            }
            catch (Exception x)
            {
                ApplicationLogger.LogException(x, false);
            }
        }

        VmRapidDataType _activeType;
        /// <summary>
        /// Update selects a default type whenever this is null after a reconcile.
        /// </summary>
        public VmRapidDataType ActiveType
        {
            get
            {
                return _activeType;
            }

            set
            {
                if (_activeType != value)
                {
                    _activeType = value;
                    Notify("ActiveType");
                }
            }
        }

        public ICollectionView Types { get; private set; }

        Brush _typeTextBrush = Brushes.Black;

        /// <summary>
        /// Write-only input from a type-name box. A name is added only if no listed type already
        /// has it (ignoring case) and it resolves to a data type visible from the module. The brush
        /// turns red only when that lookup fails; empty text, an already listed name, or a missing
        /// symbol table leave it black. A type added here with no declarations is pruned by the
        /// next Update.
        /// </summary>
        public string NewTypeName
        {
            set
            {
                Brush status = Brushes.Black;

                if (_moduleName != null && _symTable != null && !string.IsNullOrEmpty(value))
                {
                    if (!_types.Any(t => t.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Looking up from the module's own URL, not just the task URL, lets types
                        // declared inside this module be found as well.
                        var dt = _symTable.FindSymbolFromLocation(value, (string)_taskCtx.TaskUrl + "/" + _moduleName, null) as RapidSymbolDataType;

                        if (dt != null)
                        {
                            var vmType = AddDataType(dt);
                            ActiveType = vmType;
                        }
                        else
                        {
                            status = Brushes.Red;
                        }
                    }
                }

                // The setter always notifies, even when the brush is unchanged.
                TypeTextBrush = status;
            }
        }

        public Brush TypeTextBrush
        {
            get
            {
                return _typeTextBrush;
            }

            set
            {
                _typeTextBrush = value;
                Notify("TypeTextBrush");
            }
        }

        public bool IsEmpty
        {
            get
            {
                // While initialising, this is false even with no types, so nothing is reported
                // empty too early.
                return !IsInit && !_types.Any();
            }
        }

        public bool IsInit
        {
            get
            {
                return _init;
            }
        }

        public string ModuleName
        {
            get { return _moduleName; }
        }

        private bool QuaternionsAsEuler
        {
            get { return _quaternionsAsEuler; }
        }

        void taskCtx_ParseDataChanged(RapidTaskContext ctx, ICodeDocument doc)
        {
            _parseDataChanged = true;
        }

        /// <summary>
        /// Resolves a declaration's type name from task scope and follows one alias level; the
        /// result is null when the symbol is not a data type.
        /// </summary>
        private RapidSymbolDataType GetDataType(RapidSymbolDataDeclaration dd)
        {
            var rapidDataType = _symTable.FindSymbolFromLocation(dd.DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
            if (rapidDataType is RapidSymbolAlias)
                rapidDataType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)rapidDataType).DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
            return rapidDataType;
        }

        /// <summary>
        /// Maps a declaration kind to its keyword text; any other kind throws ArgumentException,
        /// which aborts the reconcile that called it.
        /// </summary>
        private string ConvertKind(RapidSymbolDataDeclarationKind kind)
        {
            switch (kind)
            {
                case RapidSymbolDataDeclarationKind.Constant:
                    return "CONST";
                case RapidSymbolDataDeclarationKind.Persistent:
                    return "PERS";
                case RapidSymbolDataDeclarationKind.TaskPersistent:
                    return "TASK PERS";
                case RapidSymbolDataDeclarationKind.Variable:
                    return "VAR";
                case RapidSymbolDataDeclarationKind.TaskVariable:
                    return "TASK VAR";
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Builds the column names of a record type, depth first and in component order. A
        /// component of atomic type a yields "a"; a record component b with atomic components c and
        /// d yields "b.c" and "b.d"; with Euler display on, an orient component r yields "r.X",
        /// "r.Y" and "r.Z". Components whose type does not resolve are skipped, so there can be
        /// fewer columns than components.
        /// </summary>
        private IEnumerable<string> GetRecordElements(RapidSymbolRecordType recordType, string baseName)
        {
            foreach (var elem in recordType.Components)
            {
                var childDataType = _symTable.FindSymbolFromLocation(elem.DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
                if (childDataType == null)
                    continue;

                if (childDataType is RapidSymbolAlias)
                    childDataType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)childDataType).DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;

                // One alias level has been followed before this, so an alias of an atomic type
                // also gives a single column.
                if (childDataType is RapidSymbolAtomicType)
                    yield return baseName + elem.Name;
                else if (TreatDataTypeAsEuler(childDataType))
                {
                    // Quaternion
                    yield return baseName + elem.Name + ".X";
                    yield return baseName + elem.Name + ".Y";
                    yield return baseName + elem.Name + ".Z";
                }
                else
                {
                    // Any resolved type that is neither atomic nor an Euler orient is cast to a
                    // record here.
                    foreach (var childName in GetRecordElements((RapidSymbolRecordType)childDataType, baseName + elem.Name + "."))
                        yield return childName;
                }
            }
        }

        private bool TreatDataTypeAsEuler(RapidSymbolDataType dt)
        {
            // The full URL is compared, so only the built-in orient type matches;
            // FindAnyOrientRecord matches by name instead.
            return QuaternionsAsEuler && string.Equals((string)dt.Url, "/RAPID/orient", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces 1-based, comma-joined index strings in row-major order; for example,
        /// {{a,b},{c,d}} yields ("1,1",a), ("1,2",b), ("2,1",c) and ("2,2",d).
        /// </summary>
        private IEnumerable<Tuple<string, RapidDomExpression>> FlattenArrayExpression(RapidDomArrayExpression expr, string baseIndex = null)
        {
            for (int i = 0; i < expr.Elements.Count; i++)
            {
                var idxStr = baseIndex == null ? (i + 1).ToString() : baseIndex + "," + (i + 1);
                if (expr.Elements[i] is RapidDomArrayExpression)
                {
                    foreach (var subitem in FlattenArrayExpression((RapidDomArrayExpression)expr.Elements[i], idxStr))
                        yield return subitem;
                }
                else
                    yield return Tuple.Create(idxStr, expr.Elements[i]);
            }
        }

        /// <summary>
        /// Yields the leaves of an aggregate value in the same order as GetRecordElements, each
        /// with a null name. With Euler display on, an orient aggregate instead yields four entries
        /// named q1 to q4, and the name is what lets TryUpdateDeclaration regroup them into one
        /// quaternion. Its first four elements are taken as the quaternion.
        /// </summary>
        private IEnumerable<Tuple<string, RapidDomExpression>> FlattenExpression(RapidDomExpression expr)
        {
            if (expr is RapidDomAggregateExpression)
            {
                foreach (var elem in ((RapidDomAggregateExpression)expr).Elements)
                {
                    if (TreatDataTypeAsEuler(elem.DataType.Symbol))
                    {
                        // Quaternion
                        var qElem = ((RapidDomAggregateExpression)elem).Elements;

                        yield return Tuple.Create<string, RapidDomExpression>("q1", qElem[0]);
                        yield return Tuple.Create<string, RapidDomExpression>("q2", qElem[1]);
                        yield return Tuple.Create<string, RapidDomExpression>("q3", qElem[2]);
                        yield return Tuple.Create<string, RapidDomExpression>("q4", qElem[3]);
                    }
                    else
                    {
                        foreach (var item in FlattenExpression(elem))
                            yield return item;
                    }
                }
            }
            else
            {
                yield return Tuple.Create<string, RapidDomExpression>(null, expr);
            }
        }

        /// <summary>
        /// Same traversal as FlattenExpression, but builds one value object per column. An orient
        /// aggregate becomes three Euler value objects sharing one RapidQuaternionData, with axis
        /// indices 0 to 2. Keeping this order matched to GetRecordElements is what allows
        /// positional updates later.
        /// </summary>
        private IEnumerable<VmRapidDataValue> FlattenExpressionToValues(RapidDomExpression expr)
        {
            if (expr is RapidDomAggregateExpression)
            {
                foreach (var elem in ((RapidDomAggregateExpression)expr).Elements)
                {
                    if (TreatDataTypeAsEuler(elem.DataType.Symbol))
                    {
                        // Quaternion
                        var quatData = new RapidQuaternionData(((RapidDomAggregateExpression)elem).Elements.ToArray());

                        yield return new VmEulerZYXDataValue(quatData, 0);
                        yield return new VmEulerZYXDataValue(quatData, 1);
                        yield return new VmEulerZYXDataValue(quatData, 2);
                    }
                    else
                    {
                        foreach (var item in FlattenExpressionToValues(elem))
                            yield return item;
                    }
                }
            }
            else
            {
                yield return new VmRapidDataValue(expr);
            }
        }

        internal async Task Update(bool force)
        {
            // Returns early when no reparse has been flagged and the call is not forced.
            if (!_parseDataChanged && !force)
                return;

            // The flag is cleared before the await, so a parse that finishes during the await sets
            // it again and is not lost.
            _parseDataChanged = false;

            _symTable = _taskCtx.SymbolTable;

            if (_moduleName != null)
            {
                // This may open an editor window for the module if none holds its document.
                var doc = await OpenRapidEditor();
                if (doc != null)
                {
                    UpdateDataEditorForDocument(doc);
                }

                var parseData = doc != null ? doc.ParseData as RapidParseData : null;
                // This is evaluated after the reconcile, so IsEmpty reflects the updated type
                // list. When the parse had errors, the reconcile was skipped and the previous rows
                // remain.
                HasErrors = parseData != null && parseData.Errors.Any() && !IsEmpty;
            }

            // Removes types left with no declarations, including ones added through NewTypeName
            // that nothing declares.
            foreach (var t in _types.Where(t => t.DataDeclarations.Count == 0).ToArray())
            {
                _types.Remove(t);
                _urlToType.Remove(t.Url);
            }
        }

        /// <summary>
        /// With a controller connection, this uses the document already loaded for the module id
        /// and otherwise opens an editor by task URL, which can yield null. Without a connection,
        /// it searches open text editor windows by document id (ignoring case) and otherwise opens
        /// the module as a file, then takes the document from that window.
        /// </summary>
        private async Task<ICodeDocument> OpenRapidEditor()
        {
            ICodeDocument doc = null;
            if (_taskCtx.RobControllerConnection != null)
            {
                doc = _taskCtx.GetDocumentFromDocumentId(_moduleName);
                if (doc == null)
                {
                    var window = await RapidEditorPresenter.OpenFromUrl(_taskCtx.RobControllerConnection, (string)_taskCtx.TaskUrl + "/" + _moduleName, false);
                    if (window != null)
                        doc = window.SyntaxEditor.Document;
                }
            }
            else
            {
                var openDoc = UIEnvironment.Windows.OfType<TextEditorWindow>().FirstOrDefault(w => w.SyntaxEditor.Document.GetDocumentId().ToLowerInvariant() == _moduleName.ToLowerInvariant());

                if (openDoc == null)
                {
                    openDoc = RapidEditorPresenter.OpenFromFile(_moduleName, false);
                }

                doc = openDoc.SyntaxEditor.Document;
            }
            return doc;
        }

        /// <summary>
        /// Reconciles the view-models with one parsed document. If there is no parse data, no DOM,
        /// or any error, it only flags a retry and returns, so the grid keeps its last good state.
        /// </summary>
        private void UpdateDataEditorForDocument(ICodeDocument doc)
        {
            if (doc == null)
                return;
            var parseData = doc.ParseData as RapidParseData;
            if (parseData == null || parseData.DomDocument == null || parseData.Errors.Any())
            {
                _parseDataChanged = true;
                return;
            }

            // Every type starts out as unused and is struck off when its declarations appear; the
            // ones left over are removed after the loop.
            var unusedTypes = _types.ToList();

            // Declarations are grouped by their resolved type symbol, so each group maps to one
            // row set in the grid.
            foreach (var g in parseData.DomDocument.Module.DataDeclarations.GroupBy(d => d.DataTypeSymbol))
            {
                var rapidDataType = g.Key;
                VmRapidDataType vmType = null;
                _urlToType.TryGetValue(rapidDataType.Url, out vmType);

                if (vmType != null)
                {
                    unusedTypes.Remove(vmType);
                    // If the type's column list has changed, for example because a record gained a
                    // component, the positional values no longer fit, so the old view-model is
                    // dropped and rebuilt along with all of its declarations.
                    if (!GetDataTypeElements(rapidDataType).SequenceEqual(vmType.ValueNames))
                    {
                        _urlToType.Remove(rapidDataType.Url);
                        _types.Remove(vmType);
                        vmType = null;
                    }
                }

                if (vmType == null)
                {
                    vmType = AddDataType(rapidDataType);
                    // A type rebuilt for a new component list keeps the selection of the one it replaces.
                    if (ActiveType != null && ActiveType.Url == vmType.Url)
                        ActiveType = vmType;
                }

                // Only top-level declarations are keyed by URL, because array element rows are
                // rebuilt or updated through their parent. ToDictionary throws if two rows share a
                // URL.
                var unusedDataDecls = vmType.DataDeclarations.Where(d => !d.IsArrayElement).ToDictionary(d => d.Url);
                foreach (var rapidDataDecl in g)
                {
                    var dd = rapidDataDecl.Symbol;
                    VmRapidDataDeclaration vmDataDecl;

                    // An existing row is updated in place, which keeps its identity for bindings
                    // and selection.
                    if (unusedDataDecls.TryGetValue(dd.Url, out vmDataDecl))
                    {
                        unusedDataDecls.Remove(dd.Url);
                        vmDataDecl.DomDeclaration = rapidDataDecl;
                        vmDataDecl.IsLocal = dd.Local;
                        vmDataDecl.Kind = ConvertKind(dd.Kind);

                        if (vmDataDecl.IsArray)
                        {
                            var flatElements = FlattenArrayExpression((RapidDomArrayExpression)rapidDataDecl.Value, null).ToArray();
                            // If the element count is the same, each element is updated by
                            // position; otherwise every element row of this array is replaced.
                            if (vmDataDecl.ArrayElements.Count == flatElements.Length)
                            {
                                for (int iElem = 0; iElem < flatElements.Length; iElem++)
                                {
                                    var vmArrayElem = vmDataDecl.ArrayElements[iElem];
                                    TryUpdateDeclaration(vmArrayElem, flatElements[iElem].Item2);
                                }
                            }
                            else
                            {
                                foreach (var vmArrayElem in vmDataDecl.ArrayElements)
                                    vmType.DataDeclarations.Remove(vmArrayElem);
                                vmDataDecl.ArrayElements.Clear();
                                foreach (var flatArrayElem in flatElements)
                                {
                                    var ase = CreateArrayElement(dd, flatArrayElem, vmType);
                                    vmType.DataDeclarations.Add(ase);
                                    vmDataDecl.ArrayElements.Add(ase);
                                }
                            }
                        }
                        else
                        {
                            // A value whose flattened count no longer matches cannot be applied by
                            // position, so a retry after the next parse is flagged.
                            if (!TryUpdateDeclaration(vmDataDecl, rapidDataDecl.Value))
                                _parseDataChanged = true; // Try again after parse
                        }
                    }
                    else
                    {
                        // A declaration with at least one dimension is treated as an array; the
                        // array row itself gets no values, only element rows.
                        var isArray = dd.NumDimensions > 0;
                        vmDataDecl = new VmRapidDataDeclaration(dd.Name, ConvertKind(dd.Kind), dd.Local, vmType)
                        {
                            DomDeclaration = rapidDataDecl,
                            Module = Path.GetFileName(dd.ModuleDocumentId),
                            Url = dd.Url,
                            IsArray = isArray,

                            Unused = _unusedSymbols.Contains(dd.Url)
                        };

                        // Declarations without an initial value are not added to the type and so
                        // do not appear in the grid.
                        if (rapidDataDecl.Value != null)
                        {
                            if (!isArray)
                                vmDataDecl.Values = FlattenExpressionToValues(rapidDataDecl.Value).ToArray();

                            vmType.DataDeclarations.Add(vmDataDecl);

                            // Element rows are added after their parent; each row's URL is the
                            // parent URL followed by its index string.
                            if (isArray && rapidDataDecl.Value is RapidDomArrayExpression)
                            {
                                foreach (var arrayElem in FlattenArrayExpression((RapidDomArrayExpression)rapidDataDecl.Value, null))
                                {
                                    var ase = CreateArrayElement(dd, arrayElem, vmType);
                                    vmType.DataDeclarations.Add(ase);
                                    vmDataDecl.ArrayElements.Add(ase);
                                }
                            }
                        }
                    }
                }

                foreach (var unusedDataDecl in unusedDataDecls.Values)
                {
                    // Remove only non-array elements, array elements will be handled above
                    if (unusedDataDecl.IsArrayElement)
                        continue;

                    // Removing an array declaration also removes its element rows, which are held
                    // in the same list.
                    vmType.DataDeclarations.Remove(unusedDataDecl);
                    if (unusedDataDecl.IsArray)
                    {
                        foreach (var arrayElem in unusedDataDecl.ArrayElements)
                            vmType.DataDeclarations.Remove(arrayElem);
                    }
                }
            }

            // These types had no declarations in this parse; the selection is cleared if it
            // pointed at one of them.
            foreach (var t in unusedTypes)
            {
                _types.Remove(t);
                _urlToType.Remove(t.Url);
                if (ActiveType == t)
                    ActiveType = null;
            }

            if (ActiveType == null)
            {
                // The default selection prefers the robtarget type and otherwise takes the first
                // type in insertion order, not the first type in sorted order.
                var first = _urlToType.ContainsKey("/RAPID/robtarget") ? _urlToType["/RAPID/robtarget"] : _types.FirstOrDefault();

                if (first != null)
                {
                    ActiveType = first;
                }
            }

            // The first reconcile that succeeds ends the initial state exactly once.
            if (_init)
            {
                _init = false;
                Notify("IsInit");
            }

            Notify("IsEmpty");

            // This is recomputed at the end of each reconcile, so TryUpdateDeclaration calls made
            // earlier in the same pass see the value from the previous one.
            HasOrientTypes = parseData.DomDocument.Module.DataDeclarations.Any(d => FindAnyOrientRecord(d.DataTypeSymbol));
        }

        private VmRapidDataType AddDataType(RapidSymbolDataType dataType)
        {
            // Dictionary.Add throws on a URL that is already registered, so the URL must be absent
            // from _urlToType before this is called.
            var vmType = new VmRapidDataType(this, dataType.Name, dataType.Url);
            vmType.ValueNames = GetDataTypeElements(dataType);
            _urlToType.Add(dataType.Url, vmType);
            _types.Add(vmType);
            return vmType;
        }

        private VmRapidDataDeclaration CreateArrayElement(RapidSymbolDataDeclaration dd, Tuple<string, RapidDomExpression> arrayElem, VmRapidDataType vmType)
        {
            // The row name is the array name with its index in braces, such as "p{2,1}"; it has no
            // kind and cannot be deleted on its own.
            return new VmRapidDataDeclaration(string.Format("{0}{{{1}}}", dd.Name, arrayElem.Item1), null, dd.Local, vmType)
            {
                CanDelete = false,
                IsArrayElement = true,
                Module = Path.GetFileName(dd.ModuleDocumentId),
                Url = dd.Url + arrayElem.Item1,
                Values = FlattenExpressionToValues(arrayElem.Item2).ToArray()
            };
        }

        /// <summary>
        /// An atomic type gives a single column with the resource header text; aliases are followed
        /// recursively until a non-alias type is reached.
        /// </summary>
        private string[] GetDataTypeElements(RapidSymbolDataType dataType)
        {
            if (dataType is RapidSymbolAlias)
            {
                var rapidDataType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)dataType).DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
                return GetDataTypeElements(rapidDataType);
            }

            if (dataType is RapidSymbolAtomicType)
                return new[] { Resource.ValueColumnHeader };

            return GetRecordElements((RapidSymbolRecordType)dataType, "").ToArray();
        }

        /// <summary>
        /// Runs as async void, so exceptions are caught and logged here. The new declaration goes
        /// into the document, and the grid picks it up through the next parse and Update.
        /// </summary>
        internal async void AddNewDataDeclaration(string typeName)
        {
            try
            {
                var doc = await OpenRapidEditor();
                RapidDataEditManager.AddNewDataDeclaration(doc, typeName);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        internal void DeleteDataDeclaration(VmRapidDataDeclaration decl)
        {
            // The declaration is removed from the source, and its row disappears only on the next
            // reconcile; clearing CanDelete stops a second delete in the meantime.
            RapidDataEditManager.DeleteDataDeclaration(decl);
            decl.CanDelete = false;
        }

        internal void AddUnusedSymbol(RapidSymbol sym)
        {
            // The URL is stored so that rows created later are flagged too; only the first
            // existing row that matches (ignoring case) is marked now.
            _unusedSymbols.Add(sym.Url);
            var vmSym = _types.SelectMany(t => t.DataDeclarations).FirstOrDefault(d => string.Equals(d.Url, sym.Url, StringComparison.InvariantCultureIgnoreCase));
            if (vmSym != null)
                vmSym.Unused = true;

        }

        /// <summary>
        /// Clears both the stored URLs and the flag on every current row, array elements included.
        /// </summary>
        internal void ClearUnusedSymbols()
        {
            _unusedSymbols.Clear();
            foreach (var vmSym in _types.SelectMany(t => t.DataDeclarations))
                vmSym.Unused = false;
        }

        /// <summary>
        /// Searches a type's components recursively, following aliases, for a component type named
        /// orient (ignoring case). Atomic and unresolved components are skipped, and any other
        /// component is searched as a record.
        /// </summary>
        private bool FindAnyOrientRecord(RapidSymbolDataType dataType)
        {
            if (dataType is RapidSymbolRecordType)
            {
                foreach (var c in ((RapidSymbolRecordType)dataType).Components)
                {
                    var componentType = _symTable.FindSymbolFromLocation(c.DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
                    if (componentType == null)
                        continue;

                    if (componentType is RapidSymbolAlias)
                        componentType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)componentType).DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;

                    if (componentType is RapidSymbolAtomicType)
                        continue;

                    if (string.Compare(componentType.Name, "orient", ignoreCase: true) == 0)
                        return true; // Found an orient

                    if (FindAnyOrientRecord((RapidSymbolRecordType)componentType))
                        return true; // Found in sub record
                }
            }
            else if (dataType is RapidSymbolAlias)
            {
                var actualType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)dataType).DataType, _taskCtx.TaskUrl, null) as RapidSymbolDataType;
                if (FindAnyOrientRecord(actualType))
                    return true; // Found in alias
            }
            return false;        // Not any
        }

        /// <summary>
        /// Updates existing value objects in place by walking the flattened expression and the
        /// values in step. A leaf with no name updates one value. A leaf named q1 starts a run of
        /// four entries that are packed into one quaternion, which updates three Euler values. For
        /// atomic a followed by orient r, the expression has 5 entries and the values have 4: a
        /// goes to Values[0], and q1 to q4 go to Values[1] to Values[3].
        /// </summary>
        private bool TryUpdateDeclaration(VmRapidDataDeclaration vmDD, RapidDomExpression declExpr)
        {
            var flatExpr = FlattenExpression(declExpr).ToArray();
            // The counts differ whenever Euler orient columns exist (4 entries become 3 values),
            // so the check is waived when Euler display and orient types are both on.
            if (flatExpr.Length == vmDD.Values.Length || (QuaternionsAsEuler && HasOrientTypes))
            {
                int iExpr = 0;
                int iVal = 0;

                while (iExpr < flatExpr.Length)
                {
                    if (flatExpr[iExpr].Item1 == null) // No field name, so single value
                    {
                        vmDD.Values[iVal].Update(flatExpr[iExpr].Item2);
                    }
                    else
                    {
                        // Mapped to fields on a quaternion
                        var quatData = new RapidQuaternionData(new[] {
                            flatExpr[iExpr].Item2,
                            flatExpr[++iExpr].Item2,
                            flatExpr[++iExpr].Item2,
                            flatExpr[++iExpr].Item2 });

                        ((VmEulerZYXDataValue)vmDD.Values[iVal]).Update(quatData);
                        ((VmEulerZYXDataValue)vmDD.Values[++iVal]).Update(quatData);
                        ((VmEulerZYXDataValue)vmDD.Values[++iVal]).Update(quatData);
                    }

                    // Both indices have already been moved onto the last item they consumed, so
                    // these increments step to the next leaf and the next value.
                    iExpr++;
                    iVal++;
                }
                return true;
            }
            else
                return false;
        }
    }
}
