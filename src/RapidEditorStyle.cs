/*
 * Holds one text-styling record for each Rapid token category, stored as ARGB integers and two
 * flags, and keeps these records in the RobotStudio options store. The static constructor builds a
 * fixed array of eight styles in a set order and loads each style's saved values, so Styles is
 * filled before any other member is used. LoadAll, LoadAllDefaults and SaveAll walk that array and
 * call each style's private Load, LoadDefault or Save. All three build option keys of the form
 * RapidEditor.Style.<Key>.<Property>. ToHighlightingStyle turns a record into the editor's
 * brush-based style.
 */
using System;
using System.Linq;
using System.Windows.Media;
using DRAVEVIO.Robotics.RobotStudio;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Representation of syntax editor text styling, using System.Drawing.Color
    /// </summary>
    internal class RapidEditorStyle
    {
        /// <summary>
        /// Indexes are positional: Styles[0] is the base style that IsDefault compares against, and
        /// RapidHighlighting reads Styles[1] to Styles[7] by number, so reordering the name list
        /// changes what each index means there.
        /// </summary>
        public static RapidEditorStyle[] Styles { get; private set; }

        static RapidEditorStyle()
        {
            RapidEditorStyle.Styles = (new string[] {   "Default",
                                                        "InstalledIdentifier",
                                                        "OtherIdentifier",
                                                        "ReservedWord",
                                                        "Comment",
                                                        "String",
                                                        "Number",
                                                        "Placeholder"
            }).Select(s => new RapidEditorStyle(s)).ToArray();

            // Runs right after the array is built, so saved option values replace the
            // constructor's defaults before any caller reads Styles.
            RapidEditorStyle.LoadAll();
        }

        public string Key;
        public int ForeColor;
        public int BackColor;
        public bool Bold;
        public bool Italic;

        /// <summary>
        /// Every style starts as black text on the system window color, neither bold nor italic;
        /// Load and LoadDefault fall back to these same values when an option is missing.
        /// </summary>
        public RapidEditorStyle(string key)
        {
            this.Key = key;
            this.ForeColor = System.Drawing.Color.Black.ToArgb();
            this.BackColor = System.Drawing.SystemColors.Window.ToArgb();
            this.Bold = false;
            this.Italic = false;
        }

        public override string ToString()
        {
            // The display name is looked up as "EditorStyle_" plus the key, for example
            // "EditorStyle_Comment"; when the resource has no such entry, the raw key is shown
            // instead.
            return RobotStudio.UI.Rapid.Resource.ResourceManager.GetString("EditorStyle_" + this.Key) ?? this.Key;
        }

        public static void LoadAll()
        {
            foreach (var s in RapidEditorStyle.Styles)
            {
                s.Load();
            }
        }

        public static void LoadAllDefaults()
        {
            foreach (var s in RapidEditorStyle.Styles)
            {
                s.LoadDefault();
            }
        }

        public static void SaveAll()
        {
            foreach (var s in RapidEditorStyle.Styles)
            {
                s.Save();
            }
        }

        /// <summary>
        /// Reads the four properties from the "RobotStudio" options under keys such as
        /// "RapidEditor.Style.Comment.ForeColor". A null value means nothing is stored, and the
        /// constructor's fallback is used; a stored value of another type than int or bool makes
        /// the cast throw.
        /// </summary>
        private void Load()
        {
            var category = "RapidEditor.Style." + this.Key;
            object optionValue;

            optionValue = Options.GetValue("RobotStudio", category + ".ForeColor");
            this.ForeColor = optionValue != null ? (int)optionValue : System.Drawing.Color.Black.ToArgb();

            optionValue = Options.GetValue("RobotStudio", category + ".BackColor");
            this.BackColor = optionValue != null ? (int)optionValue : System.Drawing.SystemColors.Window.ToArgb();

            optionValue = Options.GetValue("RobotStudio", category + ".Bold");
            this.Bold = optionValue != null ? (bool)optionValue : false;

            optionValue = Options.GetValue("RobotStudio", category + ".Italic");
            this.Italic = optionValue != null ? (bool)optionValue : false;
        }

        /// <summary>
        /// Mirrors Load but reads the options' default values, so LoadAllDefaults followed by
        /// SaveAll writes those defaults back as the stored values.
        /// </summary>
        private void LoadDefault()
        {
            var category = "RapidEditor.Style." + this.Key;
            object optionValue;

            optionValue = Options.GetDefaultValue("RobotStudio", category + ".ForeColor");
            this.ForeColor = optionValue != null ? (int)optionValue : System.Drawing.Color.Black.ToArgb();

            optionValue = Options.GetDefaultValue("RobotStudio", category + ".BackColor");
            this.BackColor = optionValue != null ? (int)optionValue : System.Drawing.SystemColors.Window.ToArgb();

            optionValue = Options.GetDefaultValue("RobotStudio", category + ".Bold");
            this.Bold = optionValue != null ? (bool)optionValue : false;

            optionValue = Options.GetDefaultValue("RobotStudio", category + ".Italic");
            this.Italic = optionValue != null ? (bool)optionValue : false;
        }

        /// <summary>
        /// All four properties are written every time, even when they still equal their defaults.
        /// </summary>
        private void Save()
        {
            var category = "RapidEditor.Style." + this.Key;

            Options.SetValue("RobotStudio", category + ".ForeColor", this.ForeColor);
            Options.SetValue("RobotStudio", category + ".BackColor", this.BackColor);
            Options.SetValue("RobotStudio", category + ".Bold", this.Bold);
            Options.SetValue("RobotStudio", category + ".Italic", this.Italic);
        }

        /// <summary>
        /// True when both colors and both flags equal those of Styles[0], so Styles[0] always
        /// counts as default. RapidHighlighting uses this to reuse one shared default highlighting
        /// style.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                var defaultStyle = RapidEditorStyle.Styles[0];
                return this.ForeColor == defaultStyle.ForeColor
                    && this.BackColor == defaultStyle.BackColor
                    && this.Bold == defaultStyle.Bold
                    && this.Italic == defaultStyle.Italic;
            }
        }

        public HighlightingStyle ToHighlightingStyle()
        {
            // FromRgb drops the alpha channel, so the text brush is always opaque whatever alpha
            // ForeColor holds.
            var fg = System.Drawing.Color.FromArgb(this.ForeColor);
            var bg = System.Drawing.Color.FromArgb(this.BackColor);
            var foreBrush = new SolidColorBrush(Color.FromRgb(fg.R, fg.G, fg.B));
            // A frozen brush is read-only in WPF and can be shared without change tracking.
            foreBrush.Freeze();
            // A background with alpha 0, or one equal to the system window color, gives a null
            // brush so the editor keeps its own background. The constructor's default BackColor
            // therefore always yields null.
            var backBrush = bg.A > 0 && this.BackColor != System.Drawing.SystemColors.Window.ToArgb()
                ? new SolidColorBrush(Color.FromRgb(bg.R, bg.G, bg.B)) : null;
            if (backBrush != null)
            {
                backBrush.Freeze();
            }
            // Unset flags are passed as null rather than false, so a plain style leaves weight and
            // slant unspecified instead of forcing normal text.
            return new HighlightingStyle(foreBrush, backBrush,
                                         this.Bold ? true : (bool?)null, this.Italic ? true : (bool?)null,
                                         HighlightingStyleLineStyle.Solid);
        }
    }
}
