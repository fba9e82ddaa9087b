/*
 * Represents one watch entry: a RAPID symbol name whose type, source and current value are read
 * from a controller and exposed for binding. Setting Name clears the cached symbol URL and calls
 * Update. Update resolves the name to a symbol through ResolveSymbol, reads the symbol's data type
 * and source, and then reads its value through UpdateValue. Setting Value writes it to the
 * controller under motion mastership, syncs persistent data in open editors, and calls Update
 * again so the displayed value is re-read from the controller. Failures show the unknown or
 * not-found resource text instead of propagating.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.Math;

namespace RobotStudio.UI.Rapid
{
    public class VmRapidWatchItem : INotifyPropertyChanged, IDisposable
    {
        RapidUrl _symbolUrl;
        string _name;
        string _type;
        string _value;
        string _source;

        /// <summary>
        /// Data type names that mark I/O signals; for these types, UpdateValue reads from an I/O
        /// system path built from the name rather than from the symbol URL.
        /// </summary>
        private static string[] _signalTypes = new string[]
        {
            "signaldi",
            "signaldo",
            "signalai",
            "signalao",
            "signalgi",
            "signalgo"
        };


        Brush _brush;

        public VmRapidWatchItem()
        {

        }

        /// <summary>
        /// Used when the symbol is already known: the URL is stored directly, so Update skips the
        /// name search and reads the type and value at once.
        /// </summary>
        public VmRapidWatchItem(RobControllerConnection conn, RapidSymbol symbol)
        {
            this.Connection = conn;
            SetNameInternal(symbol.Name);
            _symbolUrl = symbol.Url;
            Update();
        }

        /// <summary>
        /// Name-only entry; its connection is set later during resolution, from the currently
        /// selected controller object.
        /// </summary>
        public VmRapidWatchItem(string name)
        {
            this.SetName(name);
        }

        [Bindable(false)]
        internal RobControllerConnection Connection { get; private set; }

        /// <summary>
        /// Works in stages: with no name it clears the type, source and value and stops; with no
        /// cached URL it resolves the name; with a URL and a live connection it reads the type and
        /// source; it then reads the value. Any exception leaves the unknown-value text and is
        /// logged once.
        /// </summary>
        internal async void Update()
        {
            try
            {

                if (string.IsNullOrEmpty(this.Name))
                {
                    this.Type = null;
                    this.Source = "";
                    this.SetValueInternal(null);
                    return;
                }
                if (_symbolUrl == null)
                {
                    this.Type = null;
                    this.Source = "";
                    string name = this.Name;
                    var sym = await this.ResolveSymbol();
                    if (sym != null && name == this.Name)
                    {
                        // Cached so later updates read the symbol directly without searching
                        // again. A search for a name that was renamed meanwhile is not cached.
                        _symbolUrl = (RapidUrl)((RobSymbol)sym).Url;
                    }
                }
                if (_symbolUrl != null && this.Connection != null && this.Connection.IsConnected)
                {
                    try
                    {
                        var sym = await this.Connection.Rapid.GetSymbol(_symbolUrl);
                        var symType = sym as IRobSymbolWithDataType;
                        // Source is the controller's system name followed directly by the symbol
                        // URL, with no separator between them.
                        Source = string.Format("{0}{1}", this.Connection.ControllerInfo.SystemName, _symbolUrl);
                        this.Type = symType != null ? symType.DataType : null;
                    }
                    catch
                    {
                        // When reading the symbol fails, only the type is cleared, and the value
                        // read below still runs.
                        Type = null;
                    }
                }
                await UpdateValue();
            }
            catch (Exception ex)
            {
                SetValueInternal(Resource.RapidWatchUnknownValue);
                ApplicationLogger.LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// For each open editor of this item's controller, calls TrySyncPers with its task and
        /// module. This runs only when execution is halted and motion mastership is available,
        /// and does nothing without a resolved URL.
        /// </summary>
        async Task UpdatePersistentData()
        {
            if (_symbolUrl == null)
            {
                return;
            }
            if (
                this.Connection.GetRetained().Rapid.ControllerExecutionState == RobControllerExecutionState.Halted &&
                this.Connection.GetRobServices().MastershipAvailable(RobMastershipResource.Motion))
            {
                try
                {
                    // Mastership is held for the whole loop, so every editor's sync runs under
                    // motion mastership, and an exception from any sync ends the loop with nothing
                    // reported.
                    await this.Connection.Mastership.ExecuteWithResourceAsync(
                        RobMastershipResource.Motion, async () =>
                        {
                            foreach (var editor in
                                UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>().Where(w => w.Connection == this.Connection))
                            {
                                var filename = editor.SyntaxEditor.Document.GetControllerModuleName();
                                await this.Connection.Rapid.TrySyncPers(editor.TaskName, filename);
                            }
                        });
                }
                catch
                {
                    // empty
                }
            }
        }

        /// <summary>
        /// Sets the name without clearing the URL or calling Update; the symbol constructor relies
        /// on this because it assigns the URL right afterwards.
        /// </summary>
        void SetNameInternal(string name)
        {
            _name = name;
            RaisePropertyChanged("Name");
        }

        /// <summary>
        /// Stores and announces the value without writing to the controller; reads use this method,
        /// while the public Value setter goes through SetValue.
        /// </summary>
        void SetValueInternal(string value)
        {
            _value = value;
            RaisePropertyChanged("Value");
        }

        /// <summary>
        /// Produces one of three results: the string read from the controller, the unknown text
        /// when the read returns null or throws, or the not-found text when there is no URL or no
        /// live connection.
        /// </summary>
        async Task UpdateValue()
        {
            try
            {
                if (_symbolUrl != null && this.Connection != null && this.Connection.IsConnected)
                {
                    var resolvdSymUrl = (string)_symbolUrl;
                    // For a signal type, for example type signaldo with name doReady, the read
                    // path becomes /IOSYSTEM/IOSIGNALS/doReady.
                    if (_signalTypes.Contains(this._type))
                    {
                        resolvdSymUrl = "/IOSYSTEM/IOSIGNALS/" + this._name;
                    }
                    var valueString = await this.Connection.RobData.TryGetValue(resolvdSymUrl);
                    if (valueString != null)
                    {
                        this.SetValueInternal(valueString);
                        return;
                    }
                    this.SetValueInternal(Resource.RapidWatchUnknownValue);
                }
                else
                {
                    this.SetValueInternal(Resource.RapidWatchNotFound);
                }
            }
            catch
            {
                this.SetValueInternal(Resource.RapidWatchUnknownValue);
            }
        }

        #region properties

        public string Name
        {
            get { return this._name; }
            set
            {
                // Equal names are ignored, so re-entering the same name keeps the cached URL and
                // does not restart resolution.
                if (this._name != value)
                {
                    SetName(value);
                }
            }
        }

        public string Value
        {
            get { return this._value; }
            // There is no equality check, so every assignment writes to the controller and
            // triggers a re-read.
            set
            {
                SetValue(value);
            }
        }

        public string Type
        {
            get { return this._type; }
            private set
            {
                if (this._type != value)
                {
                    _type = value;
                    this.RaisePropertyChanged("Type");
                }
            }
        }

        public string Source
        {
            get { return this._source; }
            private set
            {
                if (this._source != value)
                {
                    _source = value;
                    this.RaisePropertyChanged("Source");
                }
            }
        }

        public System.Windows.Media.Brush ValueBrush
        {
            get { return _brush ?? System.Windows.Media.Brushes.Black; }
            private set
            {
                if (_brush != value)
                {
                    _brush = value;
                    RaisePropertyChanged("ValueBrush");
                }
            }
        }

        #endregion

        /// <summary>
        /// The value is shown at once. It is written only when a URL and a live connection exist
        /// and motion mastership is held or the mastership policy is Disabled. RobApiException is
        /// dropped without logging and other errors are logged. Update then re-reads the value from
        /// the controller, replacing the displayed one.
        /// </summary>
        async void SetValue(string value)
        {
            SetValueInternal(value);
            if (_symbolUrl != null && this.Connection != null && this.Connection.IsConnected)
            {
                if (this.Connection.GetRetained().State.HasMaster(RobMastershipResource.Motion) ||
                    this.Connection.Mastership.Policy == RobMastershipPolicy.Disabled)
                {
                    try
                    {
                        await this.Connection.Mastership.ExecuteWithResourceAsync(
                            RobMastershipResource.Motion, async () =>
                            {
                                // Writes the _value field set just above, then syncs persistent
                                // data while mastership is held.
                                await this.Connection.RobData.SetValue(_symbolUrl, _value);
                                await UpdatePersistentData();
                            });
                    }
                    catch (RobApiException)
                    {
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                    }
                }
            }

            try
            {
                this.Update();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Clearing the URL makes Update search for the new name instead of reading the previous
        /// symbol.
        /// </summary>
        void SetName(string name)
        {
            this.SetNameInternal(name);
            this._symbolUrl = default(RapidUrl);
            Update();
        }
        /// <summary>
        /// Tries four searches in order and returns the first match that has a data type: the
        /// task's active call chain, the selected module or the module containing the selected
        /// routine, the whole task, and then the global RAPID scope. Returns null for an empty
        /// name, no selected controller object, an empty task list, or no match. As a side effect,
        /// it sets Connection to the selected controller's connection.
        /// </summary>
        async Task<IRobSymbolWithDataType> ResolveSymbol()
        {
            // if the name is empty then return
            if (string.IsNullOrEmpty(this.Name))
            {
                return null;
            }

            // Get a reference to a controller so that we can read what task, module and etc
            var ctrlObj = ControllerManager.SelectedControllerObject;
            if (ctrlObj == null || ctrlObj.RobControllerConnection == null)
            {
                return null;
            }

            this.Connection = ctrlObj.RobControllerConnection;
            // The selected object's relative URL supplies the task and, in part two, the block to
            // search.
            var url = (RapidUrl)ctrlObj.RelativeUrl;

            // Task is always part of the url. If none was donated then the URL was given in RAPID. Resolve the active task name
            string taskName;
            if (url.IsValidRapidUrl && !string.IsNullOrEmpty(url.TaskName))
            {
                // Read from the url
                taskName = url.TaskName;

            }
            else
            {
                // Read the task name from the task hierarchy
                var tasks = await this.Connection.GetChildren("/RAPID");
                if (tasks.Length == 0)
                {
                    return null;
                }
                // When the URL names no task, the first child of /RAPID is used; for example,
                // children T_ROB1 and T_ROB2 give T_ROB1.
                taskName = tasks[0].Name;
            }

            var props = new RobSymbolSearchProperties();

            // PART ONE - Find the symbol in current
            // ==============
            props.Recursive = true;
            // All four searches share these settings; only BlockUrl and SearchMethod change
            // between them.
            props.RegEx = this.Name;
            props.SymbolTypes = RobSymbolType.All;
            var task = this.Connection.GetRetained().Rapid.Tasks[taskName];
            // The active-call search runs only when the task is found in the retained state and
            // its PCP is non-null.
            if (task != null && task.PCP != null)
            {

                props.SearchMethod = RobSymbolSearchMethod.ActiveCall;
                props.BlockUrl = "RAPID/" + taskName + "/%1";

                var found = (await this.Connection.Rapid.SearchSymbols(props)).OfType<IRobSymbolWithDataType>().ToArray();
                if (found.Length > 0)
                {
                    return found[0];
                }
            }

            // PART TWO - Find the symbol in current module/routine
            // ==============
            //1. First check if we have a valid global url
            if (ctrlObj.ObjectType == ControllerObjectType.Routine || ctrlObj.ObjectType == ControllerObjectType.Module)
            {
                if (url.IsValidRapidUrl)
                {
                    // Figure out the module name
                    if (ctrlObj.ObjectType == ControllerObjectType.Routine)
                    {
                        // For a routine, its parent URL is searched, so the search covers the
                        // enclosing block rather than the routine alone.
                        props.BlockUrl = url.GetParentUrl();
                    }
                    else
                    {
                        props.BlockUrl = (string)url;
                    }

                    // Remove leading slash
                    if (props.BlockUrl.StartsWith("/"))
                    {
                        props.BlockUrl = props.BlockUrl.Substring(1);
                    }

                    // call the symbol search
                    props.SearchMethod = RobSymbolSearchMethod.SearchIn;
                    var foundInMod = (await this.Connection.Rapid.SearchSymbols(props)).OfType<IRobSymbolWithDataType>().ToArray();
                    if (foundInMod.Length > 0)
                    {
                        return foundInMod[0];
                    }
                }
            }

            // PART THREE - Task search
            // Searh through entire task
            // =============
            props.BlockUrl = "RAPID/" + taskName;
            props.SearchMethod = RobSymbolSearchMethod.SearchIn;
            var foundInTask = (await this.Connection.Rapid.SearchSymbols(props)).OfType<IRobSymbolWithDataType>().ToArray();
            if (foundInTask.Length > 0)
            {
                return foundInTask[0];
            }

            // PART FOUR - Global search
            // =================
            props.BlockUrl = "RAPID";
            props.SearchMethod = RobSymbolSearchMethod.Global;
            var foundGlobal = (await this.Connection.Rapid.SearchSymbols(props)).OfType<IRobSymbolWithDataType>().ToArray();
            if (foundGlobal.Length > 0)
            {
                return foundGlobal[0];
            }

            // No matching symbol found, return null
            return null;
        }

        void RaisePropertyChanged(string prop)
        {
            if (this.PropertyChanged != null) { this.PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }


}
