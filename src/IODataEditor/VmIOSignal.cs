using ActiproSoftware.Text.Parsing;
using DRAVEVIOInternal.GUISupport;
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    /// <summary>
    /// One EIO_SIGNAL instance as a grid row: its attribute values by name and the AST node they
    /// were read from. A row added in the grid is new until the parse of its written text gives it
    /// a node.
    /// </summary>
    public class VmIOSignal : ViewModelBase
    {
        /// <summary>
        /// A new row, as the grid creates it; VmIODataEditor.AddInstance names it and sets Parent.
        /// </summary>
        public VmIOSignal()
        {
            Values = new Dictionary<string, string>();
            IsNew = true;
        }

        public VmIOSignal(VmIODataEditor vm, IAstNode astNode)
        {
            Parent = vm;
            AstNode = astNode;
            Values = CfgInstanceParser.Parse(astNode);
        }

        public VmIODataEditor Parent { get; set; }
        public IAstNode AstNode { get; private set; }
        public Dictionary<string, string> Values { get; private set; }
        public bool IsNew { get; private set; }

        /// <summary>
        /// The value of an attribute, empty when the instance does not have it. Setting a changed
        /// value marks the row for writing back; a new row is written whole once it is added.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return Values.TryGetValue(name, out value) ? value : "";
            }
            set
            {
                if (value == this[name])
                    return;
                Values[name] = value;
                if (!IsNew)
                    Parent.ModifiedSignals.Add(this);
                Notify("Item[]");
            }
        }

        /// <summary>
        /// 1 digital, 2 analog, 3 group, as the signal type filter counts; 0 for a missing or
        /// unknown type.
        /// </summary>
        public int SignalType
        {
            get
            {
                switch (this["SignalType"])
                {
                    case "DI":
                    case "DO": return 1;
                    case "AI":
                    case "AO": return 2;
                    case "GI":
                    case "GO": return 3;
                }
                return 0;
            }
        }

        /// <summary>
        /// 1 input, 2 output, as the direction filter counts; 0 for a missing or unknown type.
        /// </summary>
        public int Direction
        {
            get
            {
                switch (this["SignalType"])
                {
                    case "DI":
                    case "AI":
                    case "GI": return 1;
                    case "DO":
                    case "AO":
                    case "GO": return 2;
                }
                return 0;
            }
        }

        /// <summary>
        /// Binds a new row to the instance that the parse of its written text found.
        /// </summary>
        public void InitNew(VmIODataEditor vm, IAstNode astNode)
        {
            Parent = vm;
            IsNew = false;
            Update(astNode);
        }

        /// <summary>
        /// Takes the node of a new parse. The values are read again, unless an edit of this row
        /// still waits to be written: it keeps its values and is written at the new node's place.
        /// </summary>
        public void Update(IAstNode astNode)
        {
            AstNode = astNode;
            if (Parent.ModifiedSignals.Contains(this))
                return;
            Values = CfgInstanceParser.Parse(astNode);
            Notify("Item[]");
        }
    }
}
