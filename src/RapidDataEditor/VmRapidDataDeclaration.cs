using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    /// <summary>
    /// A view model (VM) towards the RAPID programming environments data declaration.
    /// </summary>
    public class VmRapidDataDeclaration : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VmRapidDataDeclaration"/> class.
        /// </summary>
        /// <param name="name">The name of the program data.</param>
        /// <param name="kind">The program data kind {CONST, PERS, LOCAL, VAR, TASK}.</param>
        public VmRapidDataDeclaration(string name, string kind, bool local, VmRapidDataType parentType)
        {
            // Name, Kind and IsLocal only record a pending change while DomDeclaration is set;
            // without it their setters do nothing.
            _name = name;
            _kind = kind;
            _local = local;
            this.ArrayElements = new List<VmRapidDataDeclaration>();
            this.ParentType = parentType;
        }

        /// <summary>
        /// Gets or sets type VM that owns this declaration VM.
        /// </summary>
        public VmRapidDataType ParentType { get; set; }

        /// <summary>
        /// Gets or sets the DOM declaration of this declaration VM.
        /// </summary>
        public RapidDomDataDeclaration DomDeclaration { get; set; }

        /// <summary>
        /// Gets the element declarations of an array declaration.
        /// </summary>
        public List<VmRapidDataDeclaration> ArrayElements { get; private set; }

        static Thickness _defaultThickness = new Thickness(2, 0, 2, 0);
        static Thickness _indentThickness = new Thickness(20, 0, 2, 0);

        public bool IsArrayElement { get; set; } 
        public bool IsArray { get; set; }

        public Visibility PropertiesVisibility
        {
            // Array element rows hide the property columns.
            get { return IsArrayElement ? Visibility.Hidden : Visibility.Visible; }
        }

        /// <summary>
        /// The pending brush marks a change not yet written. The dirty brush marks a change written
        /// since the last save.
        /// </summary>
        static Brush _pendingBrush = new SolidColorBrush(Color.FromRgb(255, 255, 210));
        static Brush _dirtyBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));

        private string _name;
        /// <summary>
        /// Gets or sets program data name
        /// </summary>
        public string Name { get { return this._pendingName ?? this._name; } set { if (this.DomDeclaration != null) { _pendingName = value; RapidDataEditManager.RegisterEdit(this); Notify("Name"); Notify("BackBrushName"); } } }
        string _pendingName;

        private string _kind;
        /// <summary>
        /// Gets or sets program data type CONST, PERS or VAR. This is the persistant kind, not the argument passing semenatics that is Value, Var, Reference. 
        /// </summary>
        public string Kind
        {
            // A pending value wins over the saved one, so the view shows the edit before it is
            // written.
            get { return this._pendingKind ?? this._kind; }
            set
            {
                if (this.Kind != value)
                {
                    if (DomDeclaration != null)
                    {
                        _pendingKind = value;
                        RapidDataEditManager.RegisterEdit(this);
                        Notify("Kind");
                        Notify("BackBrushKind");
                    }
                }
            }
        }
        string _pendingKind;

        private bool _local;
        public bool IsLocal
        {
            get { return this._pendingLocal ?? this._local; }
            set
            {
                if (this.IsLocal != value)
                {
                    if (DomDeclaration != null)
                    {
                        _pendingLocal = value;
                        RapidDataEditManager.RegisterEdit(this);
                        Notify("IsLocal");
                        Notify("BackBrushLocal");
                    }
                }
            }
        }
        /// <summary>
        /// Null means no pending change; a pending false is a real edit to global.
        /// </summary>
        bool? _pendingLocal;

        /// <summary>
        /// Gets or sets whether this data declaration is unsed in current module.
        /// </summary>
        public bool Unused
        {
            get { return _unused; }
            set
            {
                // Unused can only become true while CanDelete is true; clearing CanDelete later
                // does not reset it.
                bool v = value && CanDelete;
                if (this._unused != v)
                {
                    this._unused = v;
                    Notify("Unused");
                }
            }
        }
        bool _unused;

        /// <summary>
        /// Gets or sets whether this data declaration can be deleted, that is not protected by user or system.
        /// </summary>
        public bool CanDelete
        {
            get { return this._canDelete; }
            set { if (this._canDelete != value) { this._canDelete = value; Notify("CanDelete"); } }
        }
        bool _canDelete = true;

        /// <summary>
        /// Gets or sets whether the View should apply editing colors to name
        /// </summary>
        public Brush BackBrushName
        {
            get
            {
                // Three states: pending edit, edit written since the last save, or no highlight
                // (null).
                if (_pendingName == null)
                    return _nameEditedSinceLastSave ? _dirtyBrush : null;
                else
                    return _pendingBrush;
            }
        }
        bool _nameEditedSinceLastSave;

        /// <summary>
        /// Gets or sets whether the View should apply editing colors to kind (CONST/VAR/PERS..)
        /// </summary>
        public Brush BackBrushKind
        {
            get
            {
                if (_pendingKind == null)
                    return _kindEditedSinceLastSave ? _dirtyBrush : null;
                else
                    return _pendingBrush;
            }
        }
        bool _kindEditedSinceLastSave;

        /// <summary>
        /// Gets or sets whether the View should apply editing colors to local/global.
        /// </summary>
        public Brush BackBrushLocal
        {
            get
            {
                if (_pendingLocal == null)
                    return _localEditedSinceLastSave ? _dirtyBrush : null;
                else
                    return _pendingBrush;
            }
        }
        bool _localEditedSinceLastSave;

        /// <summary>
        /// Gets or sets the metadata for where this object came from in the modules collection
        /// </summary>
        public string Module { get; set; }

        /// <summary>
        /// Gets or sets the complete text for this declaration including type, name, array dimension, etc
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the unique URL for this data
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the array of edit values in the user interface.
        /// </summary>
        public VmRapidDataValue[] Values { get; set; }

        /// <summary>
        /// Gets or sets the margin that indents the display of this element.
        /// </summary>
        public Thickness NameMargin { get { return IsArrayElement ? _indentThickness : _defaultThickness; } }

        /// <summary>
        /// A standard property changed event for INotifyPropertyChanged
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires the PropertyChanged event for any name.
        /// </summary>
        /// <param name="propName">Name of property that changed.</param>
        private void Notify(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        //
        // Called from RapidDataEditManager when changes should be written.
        //
        internal async void Apply()
        {
            // Exceptions are logged here because, in an async void method, an exception would
            // otherwise be raised on the synchronization context.
            try
            {
                //
                // If user canceled setting of a new name
                //
                if (_pendingName != null && DomDeclaration.NameElement != null)
                {
                    if (_pendingName == null || DomDeclaration.NameElement == null)
                        return;

                    // Null drops the pending name and shows the old one again. True commits it.
                    // False (stale DOM) leaves it pending and highlighted.
                    var editRes = await RapidDataEditManager.Rename(DomDeclaration, _pendingName);

                    if (editRes == null)
                    {
                        this._pendingName = null;
                        Notify("Name");
                        Notify("BackBrushName");
                    }
                    else if (editRes.Value == true)
                    {
                        this._name = this._pendingName;
                        this._pendingName = null;
                        this._nameEditedSinceLastSave = true;
                        Notify("Name");
                        Notify("BackBrushName");
                    }
                }

                //
                // Kind, Local was changed, replace declaration with new.
                //
                if (this._pendingKind != null || this._pendingLocal != null)
                {
                    // A kind or scope change replaces the whole declaration, keeping its name,
                    // type, dimensions and value expression.
                    var oldDecl = this.DomDeclaration;
                    //
                    // Create new declaration with new values
                    //
                    var newDecl = new RapidDomDataDeclaration(oldDecl.Name, oldDecl.DataTypeSymbol.Name, this.ConvertKind(this.Kind), this.IsLocal, oldDecl.Dimensions);
                    newDecl.Value = oldDecl.Value;

                    //
                    // Replace old declaration with new
                    //
                    if (RapidDataEditManager.ReplaceDeclaration(oldDecl, newDecl))
                    {
                        // Kind and IsLocal still return the pending values at this point, so these
                        // lines commit them before the pending fields are cleared.
                        this._kind = this.Kind; 
                        this._local = this.IsLocal;
                        // The flags are or-ed, so an earlier change stays marked when later
                        // applies happen before a save.
                        this._kindEditedSinceLastSave |= this._pendingKind != null;
                        this._localEditedSinceLastSave |= this._pendingLocal != null;
                        this._pendingKind = null;
                        this._pendingLocal = null;
                        Notify("Kind");
                        Notify("IsLocal");
                        Notify("BackBrushKind");
                        Notify("BackBrushLocal");
                    }
                }
            }
            catch (Exception e)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(e);
            }
        }

        /// <summary>
        /// Accepts exactly these five spellings, case-sensitive; any other string throws
        /// ArgumentException.
        /// </summary>
        private RapidSymbolDataDeclarationKind ConvertKind(string kind)
        {
            switch (kind)
            {
                case "CONST":
                    return RapidSymbolDataDeclarationKind.Constant;
                case "PERS":
                    return RapidSymbolDataDeclarationKind.Persistent;
                case "TASK PERS":
                    return RapidSymbolDataDeclarationKind.TaskPersistent;
                case "VAR":
                    return RapidSymbolDataDeclarationKind.Variable;
                case "TASK VAR":
                    return RapidSymbolDataDeclarationKind.TaskVariable;
                default:
                    throw new ArgumentException();
            }
        }
    }
}
