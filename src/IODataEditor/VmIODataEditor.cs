/*
 * Keeps a grid of I/O signal rows in step with a parsed configuration document and writes edits
 * made in the grid back into the document's text. Parse results arrive through ParseDataChanged
 * and are posted to the captured synchronization context. UpdateFromParseData then rebuilds the
 * unit list, picks one of two attribute definition sets from the file header, and updates, appends
 * or drops rows of Signals by position. Edits queued in ModifiedSignals and NewSignals are written
 * on UI idle by HandleGridModifications, but only when the last applied parse matches the current
 * snapshot and no cell is being edited. The filter properties drive both the row filter of the
 * default collection view and the visibility of each attribute column.
 */
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    public class VmIODataEditor : ViewModelBase, IDisposable
    {
        #region Fields
        private ICodeDocument _doc;
        private SynchronizationContext _syncContext;
        private ITextSnapshot _lastWriteSnapshot;                       // snapshot from when an add or modification was written
        private ITextSnapshot _curParseSnapshot;                        // snapshot of the last parse data applied to the grid

        private int _signalTypeFilter;                                  // filter index: All, Digital, Analog, ...
        private int _directionFilter;                                   // filter index: All, Input, Output
        private string _nameFilter;

        /// <summary>
        /// Rebuilt on every applied parse, and handed out by GetComboItems as the live list for
        /// both the Unit and Device columns.
        /// </summary>
        private List<string> _units = new List<string>();               // all units defined in EIO_UNIT
        /// <summary>
        /// Only ever incremented, so successive AddInstance calls name rows NewSignal1, NewSignal2
        /// and so on, even after earlier ones are deleted.
        /// </summary>
        private int _nextNameSuffix = 1;                                // suffix for AddInstance()

        private readonly IEnumerable<string> _sigTypes = new string[] { "DI", "DO", "AI", "AO", "GI", "GO" };
        private readonly string[] _digitalValues = new string[] { "1", "0" };
        private List<VmCfgAttributeDef> _rw5AttributeDefs;
        private List<VmCfgAttributeDef> _rw6AttributeDefs;
        /// <summary>
        /// Six spaces that start each new instance line and each continuation line written by
        /// GetInstanceText.
        /// </summary>
        private const string _indent = "      ";
        /// <summary>
        /// The EIO_SIGNAL type node from the last applied parse, or null when that parse had none;
        /// AddElements and ApplySortOrderToDocument insert and replace text relative to its
        /// offsets.
        /// </summary>
        private IAstNode _astSignalType;
        /// <summary>
        /// Starts false, so the _rw5AttributeDefs set applies until a parsed header selects the
        /// other set.
        /// </summary>
        private bool _isRW6;
        #endregion Fields

        /// <summary>
        /// The sync context is captured here, so this view model must be built on the thread that
        /// owns the grid. UpdateFromParseData runs at once on whatever parse data the document
        /// already holds.
        /// </summary>
        public VmIODataEditor(ICodeDocument doc)
        {
            _doc = doc;
            _doc.ParseDataChanged += _doc_ParseDataChanged;

            Signals = new ObservableCollection<VmIOSignal>();
            ModifiedSignals = new HashSet<VmIOSignal>();
            NewSignals = new List<VmIOSignal>();
            _syncContext = SynchronizationContext.Current;
            AttributeVisibility = new Dictionary<string, Visibility>();
            InfoBarVisibility = Visibility.Collapsed;

            UIEnvironment.Idle += UIEnvironment_Idle;

            // Must run before UpdateFilter, because UpdateFilter calls UpdateAttributeVisibility,
            // which walks both definition lists.
            InitAttributeDefs();
            UpdateFilter();
            UpdateFromParseData();
        }

        /// <summary>
        /// Detaches the idle and ParseDataChanged handlers, so the document no longer holds this
        /// view model.
        /// </summary>
        public void Dispose()
        {
            UIEnvironment.Idle -= UIEnvironment_Idle;
            _doc.ParseDataChanged -= _doc_ParseDataChanged;
        }

        public ObservableCollection<VmIOSignal> Signals { get; private set; }
        /// <summary>
        /// A set, so a row edited several times before the next idle is rewritten only once.
        /// </summary>
        public HashSet<VmIOSignal> ModifiedSignals { get; private set; }
        /// <summary>
        /// Rows whose text is not in the document yet; the list is cleared only after AddElements
        /// has written them.
        /// </summary>
        public List<VmIOSignal> NewSignals { get; private set; }
        public List<VmCfgAttributeDef> AttributeDefs { get; private set; }
        /// <summary>
        /// Keyed by attribute name across both definition sets, and raised as a single property
        /// through Notify after each update.
        /// </summary>
        public Dictionary<string, Visibility> AttributeVisibility { get; private set; }
        public bool Enabled { get; set; } // to disable editing while parsing is in error
        public Visibility InfoBarVisibility { get; set; }
        public string InfoBarText { get; set; }
        /// <summary>
        /// While true, HandleGridModifications keeps its queued edits and retries on a later idle.
        /// </summary>
        public bool IsEditing { get; set; }

        public ICodeDocument Document
        {
            get { return _doc; }
        }

        public IAstNode AstSignalType
        {
            get { return _astSignalType; }
        }

        /// <summary>
        /// 0 means all types; 1, 2 and 3 are matched against D, A and G type prefixes in
        /// UpdateAttributeVisibility and against VmIOSignal.SignalType in the row filter.
        /// </summary>
        public int SignalTypeFilter
        {
            get { return _signalTypeFilter; }
            set
            {
                _signalTypeFilter = value;
                UpdateFilter();
            }
        }

        public int DirectionFilter
        {
            get { return _directionFilter; }
            set
            {
                _directionFilter = value;
                UpdateFilter();
            }
        }

        public string NameFilter
        {
            get { return _nameFilter; }
            set
            {
                _nameFilter = value;
                UpdateFilter();
            }
        }
        #region Private methods
        /// <summary>
        /// Builds two ordered definition lists. Their order is the order in which GetInstanceText
        /// writes attributes, the second argument decides quoting, and the third limits a column to
        /// the listed signal types, with null meaning all types.
        /// </summary>
        private void InitAttributeDefs()
        {
            string[] analogTypes = new string[] { "AI", "AO" };
            string[] outputTypes = new string[] { "DO", "GO", "AO" };
            string[] digiInTypes = new string[] { "DI", "GI" };
            string[] allDigiTypes = new string[] { "DI", "DO", "GI", "GO" };
            string[] allAnalogTypes = new string[] { "AI", "AO", "GI", "GO" };

            _rw5AttributeDefs = new List<VmCfgAttributeDef>();
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Name"      , true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("SignalType", true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Unit"      , true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("SignalLabel", true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("UnitMap"    , true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Category"   , true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Access"     , true , null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Default"    , false, null));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("SysfailReset", false, outputTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Store"      , false, outputTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("FiltPas"    , false, digiInTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("FiltAct"    , false, digiInTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("Invert"     , false, allDigiTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("EncType"    , true , analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MaxLog"     , false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MaxPhys"    , false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MaxPhysLimit", false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MaxBitVal"  , false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MinLog"     , false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MinPhys"    , false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MinPhysLimit", false, analogTypes));
            _rw5AttributeDefs.Add(new VmCfgAttributeDef("MinBitVal"  , false, analogTypes));

            _rw6AttributeDefs = new List<VmCfgAttributeDef>();
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Name"       , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("SignalType" , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Device"     , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Label"      , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("DeviceMap"  , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Category"   , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Access"     , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Default"    , false, null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("FiltPas"    , false, digiInTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("FiltAct"    , false, digiInTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Invert"     , false, allDigiTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("EncType"    , true , analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MaxLog"     , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MaxPhys"    , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MaxPhysLimit", false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MaxBitVal"  , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MinLog"     , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MinPhys"    , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MinPhysLimit", false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("MinBitVal"  , false, analogTypes));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("SafeLevel"  , true , null));
            _rw6AttributeDefs.Add(new VmCfgAttributeDef("Size"       , false, allAnalogTypes));

            AttributeDefs = _rw5AttributeDefs;
            // Names from the second set are hidden first and the first set is then made visible,
            // so a name that occurs in both sets ends up Visible.
            foreach (var attrDef in _rw6AttributeDefs)
                AttributeVisibility[attrDef.Name] = Visibility.Hidden;
            foreach (var attrDef in _rw5AttributeDefs)
                AttributeVisibility[attrDef.Name] = Visibility.Visible;
        }

        /// <summary>
        /// Returns the choices offered for a column, or null when the column has no fixed choice
        /// list. The EncType and Access arrays are new on each call, while Unit and Device share
        /// the live _units list.
        /// </summary>
        public IEnumerable<string> GetComboItems(string name)
        {
            switch (name)
            {
                case "SignalType": return _sigTypes;
                case "SysfailReset":
                case "Store":
                case "Invert"    : return _digitalValues;
                case "EncType"   : return new string[] { "TWO_COMP", "UNSIGNED" };
                case "Unit":
                case "Device"    : return _units;
                case "SafeLevel" : return null;
                case "Access"    : return new string[] { "All", "Default", "ReadOnly" };
            }
            return null;
        }

        private void UpdateFilter()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(Signals);
            // With every filter at its neutral value, the filter is removed so that each row
            // shows.
            if (_signalTypeFilter == 0 && _directionFilter == 0 && String.IsNullOrEmpty(_nameFilter))
                view.Filter = null;
            else
                view.Filter = obj =>
                {
                    var s = (VmIOSignal)obj;
                    // The filter reads the fields when a row is tested, not when the lambda is
                    // built. The name test is a case-sensitive substring match, so "do" does not
                    // match "DO1".
                    return (_signalTypeFilter == 0 || s.SignalType == _signalTypeFilter) &&
                           (_directionFilter == 0 || s.Direction == _directionFilter) &&
                           (String.IsNullOrEmpty(_nameFilter) || s["Name"].IndexOf(_nameFilter) >= 0);
                };
            UpdateAttributeVisibility();
            view.Refresh();
        }

        /// <summary>
        /// First hides every name from the inactive definition set, then sets the active set's
        /// names. A name that occurs in both sets therefore ends with the active set's value.
        /// </summary>
        private void UpdateAttributeVisibility()
        {
            foreach (VmCfgAttributeDef attrDef in _isRW6 ? _rw5AttributeDefs : _rw6AttributeDefs)
                AttributeVisibility[attrDef.Name] = Visibility.Hidden;

            foreach (VmCfgAttributeDef attrDef in _isRW6 ? _rw6AttributeDefs : _rw5AttributeDefs)
            {
                Visibility vis = Visibility.Visible;

                // Attributes with null SignalTypes always stay visible. For example, FiltPas (DI,
                // GI) is hidden when DirectionFilter is 2, because no type ends in O, and MaxLog
                // (AI, AO) is hidden when SignalTypeFilter is 1, because no type starts with D.
                if (attrDef.SignalTypes != null)
                {
                    switch (DirectionFilter)
                    {
                        case 1: if (!attrDef.SignalTypes.Any(s => s.EndsWith("I"))) vis = Visibility.Hidden; break;
                        case 2: if (!attrDef.SignalTypes.Any(s => s.EndsWith("O"))) vis = Visibility.Hidden; break;
                    }

                    switch (SignalTypeFilter)
                    {
                        case 0: break;
                        case 1: if (!attrDef.SignalTypes.Any(s => s.StartsWith("D"))) vis = Visibility.Hidden; break;
                        case 2: if (!attrDef.SignalTypes.Any(s => s.StartsWith("A"))) vis = Visibility.Hidden; break;
                        case 3: if (!attrDef.SignalTypes.Any(s => s.StartsWith("G"))) vis = Visibility.Hidden; break;
                    }
                }

                AttributeVisibility[attrDef.Name] = vis;
            }

            Notify("AttributeVisibility");
        }

        private void UIEnvironment_Idle(object sender, EventArgs e)
        {
            HandleGridModifications();
        }

        /// <summary>
        /// Writes queued grid edits into the text. It skips this round while the grid shows a parse
        /// that is older than the current text, or while a cell is being edited, so offsets from
        /// the AST still match the document.
        /// </summary>
        private void HandleGridModifications()
        {
            if (!ModifiedSignals.Any() && !NewSignals.Any())
                return;
            if (_curParseSnapshot != _doc.CurrentSnapshot)
                return;

            if (IsEditing)
                return;

            if (ModifiedSignals.Any())
            {
                // Sorted by descending start offset, so replacing later text first never shifts
                // the ranges still waiting to be replaced. For example, the instance at 100 is
                // replaced before the one at 40.
                VmIOSignal[] signals = ModifiedSignals.OrderByDescending(i => i.AstNode.StartOffset).ToArray();
                ModifiedSignals.Clear();

                // The change is tagged with this view model through CustomData.
                var change = _doc.CreateTextChange(TextChangeTypes.Typing, new TextChangeOptions() { CustomData = this });
                foreach (var inst in signals)
                {
                    var text = GetInstanceText(inst.Values, false);
                    var range = new TextRange(inst.AstNode.StartOffset.Value, inst.AstNode.EndOffset.Value);
                    // GetInstanceText with newLine false ends in the line break itself.
                    change.ReplaceText(range, text);
                }
                change.Apply();
            }
            if (NewSignals.Any())
            {
                // If modified rows were written just above, the snapshot no longer matches the
                // parsed one, so AddElements returns false. The new rows then stay queued until
                // the next parse and a later idle.
                if (AddElements(NewSignals))
                    NewSignals.Clear();
            }
            // UpdateFromParseData drops parse data whose version is below this snapshot, so a
            // parse of older text cannot roll back what was just written.
            _lastWriteSnapshot = _doc.CurrentSnapshot;
        }

        /// <summary>
        /// Reads the document's current parse data, whatever the event carried. The error state is
        /// set first, so a failed parse disables editing and shows the info bar while the existing
        /// rows stay as they are.
        /// </summary>
        private void UpdateFromParseData()
        {
            var parseData = (ILLParseData)_doc.ParseData;
            SetErrorState(parseData);

            if (parseData == null || parseData.Ast == null)
                return;
            if (_lastWriteSnapshot != null && _lastWriteSnapshot.Version.Number > parseData.Snapshot.Version.Number)
                return;

            IAstNode astCfgFile = parseData.Ast;
            _curParseSnapshot = parseData.Snapshot;

            // Children[0] is read as the header line, and its text picks which attribute set
            // applies; switching sets also resets column visibility.
            bool isRW6 = astCfgFile.Children[0].Value.TrimStart().StartsWith("EIO:CFG_1.0:6");
            if (isRW6 != _isRW6)
            {
                _isRW6 = isRW6;
                AttributeDefs = _isRW6 ? _rw6AttributeDefs : _rw5AttributeDefs;
                UpdateAttributeVisibility();
            }

            var astTypes = astCfgFile.ChildNode("Types");

            // refresh defined units
            _units.Clear();
            if (_isRW6)
            {
                // With the EIO:CFG_1.0:6 header, every type whose header name ends in _DEVICE adds
                // its instance names. Otherwise only the first EIO_UNIT type does.
                foreach (IAstNode astTypeUnit in astTypes.Children.Where(n => n.ChildNode("TypeHdr").Children[0].Value.EndsWith("_DEVICE")))
                    AddUnits(astTypeUnit);
            }
            else
            {
                IAstNode astTypeUnit = astTypes.Children.Where(n => n.ChildNode("TypeHdr").Children[0].Value == "EIO_UNIT")
                                                        .FirstOrDefault();
                if (astTypeUnit != null)
                    AddUnits(astTypeUnit);
            }

            _astSignalType = astTypes.Children.Where(n => n.ChildNode("TypeHdr").Children[0].Value ==  "EIO_SIGNAL")
                                              .FirstOrDefault();
            if (_astSignalType != null)
            {
                // update signal list
                var signalInstances = _astSignalType.ChildNode("Instances").Children;
                // Rows are matched to instances by index, not by name. With 5 rows and 3
                // instances, rows 0 to 2 are updated and rows 4 and 3 are removed unless they are
                // new. With 3 rows and 5 instances, 3 rows are updated and 2 are added.
                int numRows = Signals.Count;
                int numUpd = Math.Min(signalInstances.Count, numRows);

                for (int i = 0; i < numUpd; i++)
                {
                    var sig = Signals[i];
                    // A grid-added row at this index is bound to the instance that the parse now
                    // finds there.
                    if (sig.IsNew)
                        sig.InitNew(this, signalInstances[i]);
                    else
                        sig.Update(signalInstances[i]);
                }

                if (signalInstances.Count > numRows)
                {
                    for (int i = numUpd; i < signalInstances.Count; i++)
                    {
                        var sig = new VmIOSignal(this, signalInstances[i]);
                        Signals.Add(sig);
                    }
                }
                else
                {
                    // Walks downward so that RemoveAt never shifts an index still to be visited.
                    // New rows are kept because their text may not have been written yet.
                    for (int i = numRows - 1; i >= numUpd; i--)
                    {
                        if (!Signals[i].IsNew)
                            Signals.RemoveAt(i);
                    }
                }
            }
            else
                Signals.Clear();

            Enabled = true;
            Notify("Enabled");
        }

        private void SetErrorState (ILLParseData pd)
        {
            if (pd == null || pd.Ast == null)
            {
                string msg = "Error in cfg file.";
                if (pd != null && pd.Errors.Any())
                    msg = String.Concat(msg, " See line ", pd.Errors.First().PositionRange.FirstPosition.DisplayLine, ".");
                Enabled = false;
                InfoBarText = msg;
                InfoBarVisibility = Visibility.Visible;
            }
            else
            { 
                Enabled = true;
                InfoBarVisibility = Visibility.Collapsed;
            }
            Notify("Enabled");
            Notify("InfoBarText");
            Notify("InfoBarVisibility");
        }

        /// <summary>
        /// Collects the Name value of each instance under the type's Instances node. Instances
        /// without a Name are skipped, and repeated names are kept.
        /// </summary>
        private void AddUnits(IAstNode astUnitType)
        {
            foreach (IAstNode astUnitInst in astUnitType.ChildNode("Instances").Children)
            {
                string unitName;
                if (CfgInstanceParser.Parse(astUnitInst).TryGetValue("Name", out unitName))
                    _units.Add(unitName);
            }
        }

        private void _doc_ParseDataChanged(object sender, ParseDataPropertyChangedEventArgs e)
        {
            // reparsing may be performed in a different thread
            _syncContext.Post(_ => UpdateFromParseData(), null);
        }

        /// <summary>
        /// Inserts the text of the given rows and returns false, writing nothing, when the current
        /// text has not been parsed. The text goes after the last row already in the document,
        /// otherwise at the end of the EIO_SIGNAL type, and otherwise at the end of the file under
        /// a new EIO_SIGNAL header.
        /// </summary>
        private bool AddElements(IEnumerable<VmIOSignal> signals)
        {
            if (_doc.CurrentSnapshot != _curParseSnapshot)
                return false;

            var change = _doc.CreateTextChange(TextChangeTypes.Typing, new TextChangeOptions() { CustomData = this });

            // With newLine true, each instance starts on its own indented line, so the joined text
            // follows straight after the preceding node.
            string text = String.Join("", signals.Select(s => GetInstanceText(s.Values, true)));
            VmIOSignal last = Signals.LastOrDefault(s => !s.IsNew);
            if (last != null)
                change.InsertText(last.AstNode.EndOffset.Value, text);
            else if (_astSignalType != null)
            {
                int end = _astSignalType.EndOffset.Value;
                change.InsertText(end, text);
            }
            else
                change.AppendText("\r\n#\r\nEIO_SIGNAL:\r\n" + text);
            change.Apply();
            return true;
        }

        /// <summary>
        /// Writes one instance as "-Attr value" pairs in AttributeDefs order. Values are quoted
        /// when IsString is set, and missing or blank values are skipped.
        /// </summary>
        public string GetInstanceText(Dictionary<string, string> values, bool newLine)
        {
            const int lineWidthRW5 = 79;
            StringBuilder sb = new StringBuilder();
            int lineStart = 0;
            if (newLine)
                sb.Append("\r\n" + _indent);

            foreach (VmCfgAttributeDef attrDef in AttributeDefs)
            {
                string val;
                if (values.TryGetValue(attrDef.Name, out val) && !String.IsNullOrWhiteSpace(val))
                {
                    // Only the value's length is added to the current line length. lineStart
                    // begins at 0, so on the first line the leading break and indent count too.
                    // For example, with 75 characters on the line and a 6-character value, 81 >
                    // 79, so a backslash continuation and a new indented line come first.
                    if (sb.Length - lineStart + val.Length > lineWidthRW5)
                    {
                        sb.Append("\\\r\n" + _indent);
                        lineStart = sb.Length;
                    }
                    sb.Append("-");
                    sb.Append(attrDef.Name);
                    if (attrDef.IsString)
                        sb.Append(" \"");
                    else
                        sb.Append(" ");
                    sb.Append(val);
                    if (attrDef.IsString)
                        sb.Append("\" ");
                    else
                        sb.Append(" ");
                }
            }
            sb.Append("\n");
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing unless the current text is the parsed text. Otherwise the row is dropped
        /// and its text is deleted from the start of the line holding the instance's start offset
        /// through the node's end, which takes its leading indentation too.
        /// </summary>
        public void DeleteInstance(VmIOSignal inst)
        {
            if (_doc.CurrentSnapshot != _curParseSnapshot)
                return;
            Signals.Remove(inst);
            int start = inst.AstNode.StartOffset.Value;
            int lineIdx = _doc.CurrentSnapshot.Lines.IndexOf(start);
            ITextSnapshotLine line = _doc.CurrentSnapshot.Lines[lineIdx];
            var change = _doc.CreateTextChange(TextChangeTypes.Delete, new TextChangeOptions() { CustomData = this });
            change.DeleteText(line.StartOffset, inst.AstNode.EndOffset.Value - line.StartOffset);
            change.Apply();
        }

        #endregion Private methods

        /// <summary>
        /// Only queues the row under a generated name; its text is written on a later idle by
        /// HandleGridModifications.
        /// </summary>
        internal void AddInstance(VmIOSignal x)
        {
            x.Parent = this;
            x.Values["Name"] = "NewSignal" + _nextNameSuffix++;
            NewSignals.Add(x);
        }

        /// <summary>
        /// Rewrites the span from the first instance's start to the last instance's end with the
        /// rows that the default view currently yields, in its order. It returns false when the
        /// text has not been parsed or the signal type has no instances.
        /// </summary>
        internal bool ApplySortOrderToDocument()
        {
            if (_doc.CurrentSnapshot != _curParseSnapshot)
                return false;

            if (_astSignalType == null || _astSignalType.Children.Count < 2)
                return false;

            // Children[1] is read as the Instances node.
            IAstNode astInstances = _astSignalType.Children[1];
            if (astInstances.Children.Count == 0) // no instances found
                return false;

            int start = astInstances.Children.First().StartOffset.Value;
            int end = astInstances.Children.Last().EndOffset.Value;

            List<VmIOSignal> signalApplyOrder = CollectionViewSource.GetDefaultView(Signals).OfType<VmIOSignal>().ToList();
            // Each instance text ends with its own line break, so joining with _indent indents
            // every instance after the first. The first one keeps the indentation that already
            // precedes start.
            string text = String.Join(_indent, signalApplyOrder.Select(s => GetInstanceText(s.Values, false)));
            var change = _doc.CreateTextChange(TextChangeTypes.Custom, new TextChangeOptions() { CustomData = this });
            change.ReplaceText(start, end - start, text);
            change.Apply();
            return true;
        }
    }


    /// <summary>
    /// Describes one attribute column. IsString decides whether GetInstanceText quotes the value,
    /// and SignalTypes, when not null, lists the signal types the column applies to for visibility
    /// filtering.
    /// </summary>
    public class VmCfgAttributeDef
    {
        public string Name;
        public bool IsString;
        public string[] SignalTypes;

        public VmCfgAttributeDef(string name, bool isString, string[] sigTypes = null)
        {
            Name = name;
            IsString = isString;
            SignalTypes = sigTypes;
        }
    }
}
