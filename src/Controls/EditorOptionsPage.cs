/*
 * Presents the text editor settings as an options page that the host drives through Modified,
 * HasErrors, Reset, SetDefault and Apply. Reset and SetDefault copy stored or default values from
 * Options into the controls and reload the syntax styles. Apply writes the controls back to
 * Options, pushes tab settings to each open TextEditorWindow, then saves the styles and reloads
 * highlighting. The style controls edit whichever RapidEditorStyle the combo box has selected,
 * writing into that object directly.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
	/// <summary> Options page for the RAPID editor </summary>
	public class EditorOptionsPage : UserControl, IOptionsPage
	{
		/// <summary>
		/// Set by any control change; Apply, Reset and SetDefault clear it as their last step,
		/// after their own control updates have fired the change handlers.
		/// </summary>
		private bool _modified;
		/// <summary>
		/// The object held by the combo box, so bold, italic and colour edits change it in place
		/// until Apply saves the styles or Reset or SetDefault reloads them.
		/// </summary>
		private RapidEditorStyle _selStyle;

		/// <summary> Constructor </summary>
		public EditorOptionsPage()
		{
            // Must run first: it creates the controls and wires
            // comboBoxStyles_SelectedIndexChanged, which the selection below relies on.
            InitializeComponent();

			_selStyle = null;
			comboBoxStyles.Items.AddRange(RapidEditorStyle.Styles);
			// Selecting the first style raises SelectedIndexChanged, which sets _selStyle and
			// fills the style controls; the bold and italic handlers are attached only afterwards,
			// so this fill neither marks the page modified nor writes into the style.
			comboBoxStyles.SelectedIndex = 0;  

			checkBoxWordWrap.CheckedChanged += (s, e) => _modified = true;
			checkBoxShowWhitespace.CheckedChanged += (s, e) => _modified = true;
			checkBoxShowLineNumbers.CheckedChanged += (s, e) => _modified = true;
			checkBoxShowRuler.CheckedChanged += (s, e) => _modified = true;
			checkBoxTabToSpaces.CheckedChanged += (s, e) => _modified = true;

			// Cancelling validation keeps the focus in the box until its text parses as an
			// integer; a value such as 0 passes here and is caught by HasErrors instead.
			textBoxTabSize.Validating += (s, e) => { if (!int.TryParse(textBoxTabSize.Text, out int sz)) e.Cancel = true; };
			textBoxTabSize.TextChanged += (s, e) => _modified = true;

			// These two also write their state into the selected style, so when
			// UpdateStyleControls assigns them the style's own value is copied back unchanged.
			checkBoxBold.CheckedChanged += (s, e) => { _modified = true; _selStyle.Bold = checkBoxBold.Checked; };
			checkBoxItalic.CheckedChanged += (s, e) => { _modified = true; _selStyle.Italic = checkBoxItalic.Checked; };
			checkBoxCompletionMode.CheckedChanged += (s, e) => _modified = true;
        }

		/// <summary> ID of option page </summary>
		public string Id
		{
			get { return "TextEditor"; }
		}

		/// <summary> Title of option page </summary>
		public string Caption
		{
			get { return Resource.EditorPage; }
		}

		/// <summary> Option page description </summary>
		public string Description
		{
			get { return Resource.EditorPage; }
		}

		/// <summary> Group caption </summary>
		public string GroupCaption
		{
			get { return Resource.RoboticsGroup; }
		}

		/// <summary> Options page control </summary>
		public Control PageControl
		{
			get { return this; }
		}

		/// <summary> Indicates whether options page is modified or not </summary>
		public bool Modified
		{
			get { return _modified; }
		}

		/// <summary> Apply changes </summary>
		public void Apply()
		{
			// All settings live in the RobotStudio section under TextEditor keys, the same keys
			// Reset and SetDefault read.
			Options.SetValue("RobotStudio", "TextEditor.WrapLines", checkBoxWordWrap.Checked);
			Options.SetValue("RobotStudio", "TextEditor.ShowLineNumbers", checkBoxShowLineNumbers.Checked);
			Options.SetValue("RobotStudio", "TextEditor.ShowRuler", checkBoxShowRuler.Checked);
			Options.SetValue("RobotStudio", "TextEditor.ShowWhitespace", checkBoxShowWhitespace.Checked);

			Options.SetValue("RobotStudio", "TextEditor.CompletionMode", checkBoxCompletionMode.Checked);

			Options.SetValue("RobotStudio", "TextEditor.TabsToSpaces", checkBoxTabToSpaces.Checked);

			// For text that is not an integer, such as "abc", nothing is written and the stored
			// size is reused, so open editors still get a number.
			int tabsize;
			if (int.TryParse(textBoxTabSize.Text, out tabsize))
            {
				Options.SetValue("RobotStudio", "TextEditor.TabSize", tabsize);
			}
			else
				tabsize = (int)Options.GetValue("RobotStudio", "TextEditor.TabSize");

			// Only tab size and tab conversion reach the windows open now; the other options are
			// only stored.
			foreach (var tedw in UIEnvironment.Windows.OfType<TextEditorWindow>())
			{
				tedw.SyntaxEditor.Document.TabSize = tabsize;
				tedw.SyntaxEditor.Document.AutoConvertTabsToSpaces = checkBoxTabToSpaces.Checked;
			}

			RapidEditorStyle.SaveAll();
			RapidHighlighting.Load();

			_modified = false;
		}

		/// <summary> Reset to current settings </summary>
		public void Reset()
		{
			// The casts require the stored values to be a bool or an int; a value of another type
			// throws here.
			checkBoxWordWrap.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.WrapLines");
			checkBoxShowLineNumbers.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.ShowLineNumbers");
			checkBoxShowRuler.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.ShowRuler");
			checkBoxShowWhitespace.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.ShowWhitespace");

			checkBoxCompletionMode.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.CompletionMode");

			checkBoxTabToSpaces.Checked = (bool)Options.GetValue("RobotStudio", "TextEditor.TabsToSpaces");

			int value = (int) Options.GetValue("RobotStudio", "TextEditor.TabSize");
			textBoxTabSize.Text = value.ToString();

			// LoadAll reloads the style objects, then UpdateStyleControls refreshes the controls
			// from the still-selected _selStyle.
			RapidEditorStyle.LoadAll();
			UpdateStyleControls();
			// The assignments above fire the change handlers, which set _modified, so it is
			// cleared last.
			_modified = false;
		}

		/// <summary> Set default values </summary>
		public void SetDefault()
		{
			checkBoxWordWrap.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.WrapLines");
			checkBoxShowLineNumbers.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.ShowLineNumbers");
			checkBoxShowRuler.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.ShowRuler");
			checkBoxShowWhitespace.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.ShowWhitespace");

			checkBoxCompletionMode.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.CompletionMode");

			checkBoxTabToSpaces.Checked = (bool)Options.GetDefaultValue("RobotStudio", "TextEditor.TabsToSpaces");

			int value = (int) Options.GetDefaultValue("RobotStudio", "TextEditor.TabSize");
			textBoxTabSize.Text = value.ToString();

			RapidEditorStyle.LoadAllDefaults();
			UpdateStyleControls();
			_modified = false;
		}

		/// <summary> Check for errors </summary>
		public bool HasErrors()
		{
			// The tab size must be a positive whole number.
			return !int.TryParse(textBoxTabSize.Text, out int sz) || sz < 1;
		}

		/// <summary>
		/// Runs on every selection change, including the one made in the constructor.
		/// </summary>
		private void comboBoxStyles_SelectedIndexChanged(object sender, EventArgs e)
		{
			_selStyle = (RapidEditorStyle)comboBoxStyles.SelectedItem;
			UpdateStyleControls();
		}

		private void UpdateStyleControls()
		{
			// The first style is treated as the base style, whose back colour cannot be edited;
			// any other style enables the back colour controls.
			RapidEditorStyle defaultStyle = RapidEditorStyle.Styles[0];
			RapidEditorStyle sel = _selStyle;

			labelBackColor.Enabled = sel != defaultStyle;
			buttonBackColor.Enabled = sel != defaultStyle;

			// Colours are stored as ARGB integers and shown as button back colours; the click
			// handlers convert them back with ToArgb.
			buttonTextColor.BackColor = System.Drawing.Color.FromArgb(sel.ForeColor);
			buttonBackColor.BackColor = System.Drawing.Color.FromArgb(sel.BackColor);
			checkBoxBold.Checked = sel.Bold;
			checkBoxItalic.Checked = sel.Italic;
		}

		private void buttonTextColor_Click(object sender, EventArgs e)
		{
			// On a true result the chosen colour is read back from the button's BackColor into the
			// selected style.
			if (DRAVEVIOInternal.GUISupport.Services.ShowColorDialog(buttonTextColor, true))
			{
				_selStyle.ForeColor = buttonTextColor.BackColor.ToArgb();
				_modified = true;
			}
		}

		private void buttonBackColor_Click(object sender, EventArgs e)
		{
			if (DRAVEVIOInternal.GUISupport.Services.ShowColorDialog(buttonBackColor, true))
			{
				_selStyle.BackColor = buttonBackColor.BackColor.ToArgb();
				_modified = true;
			}
		}

		/// <summary> Clean up resources </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditorOptionsPage));
            this.checkBoxShowLineNumbers = new System.Windows.Forms.CheckBox();
            this.checkBoxShowWhitespace = new System.Windows.Forms.CheckBox();
            this.checkBoxShowRuler = new System.Windows.Forms.CheckBox();
            this.checkBoxWordWrap = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonBackColor = new System.Windows.Forms.Button();
            this.labelBackColor = new System.Windows.Forms.Label();
            this.checkBoxItalic = new System.Windows.Forms.CheckBox();
            this.checkBoxBold = new System.Windows.Forms.CheckBox();
            this.buttonTextColor = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBoxStyles = new System.Windows.Forms.ComboBox();
            this.checkBoxTabToSpaces = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxTabSize = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkBoxCompletionMode = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxShowLineNumbers
            // 
            resources.ApplyResources(this.checkBoxShowLineNumbers, "checkBoxShowLineNumbers");
            this.checkBoxShowLineNumbers.Name = "checkBoxShowLineNumbers";
            this.checkBoxShowLineNumbers.UseVisualStyleBackColor = true;
            // 
            // checkBoxShowWhitespace
            // 
            resources.ApplyResources(this.checkBoxShowWhitespace, "checkBoxShowWhitespace");
            this.checkBoxShowWhitespace.Name = "checkBoxShowWhitespace";
            this.checkBoxShowWhitespace.UseVisualStyleBackColor = true;
            // 
            // checkBoxShowRuler
            // 
            resources.ApplyResources(this.checkBoxShowRuler, "checkBoxShowRuler");
            this.checkBoxShowRuler.Name = "checkBoxShowRuler";
            this.checkBoxShowRuler.UseVisualStyleBackColor = true;
            // 
            // checkBoxWordWrap
            // 
            resources.ApplyResources(this.checkBoxWordWrap, "checkBoxWordWrap");
            this.checkBoxWordWrap.Name = "checkBoxWordWrap";
            this.checkBoxWordWrap.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.buttonBackColor);
            this.groupBox2.Controls.Add(this.labelBackColor);
            this.groupBox2.Controls.Add(this.checkBoxItalic);
            this.groupBox2.Controls.Add(this.checkBoxBold);
            this.groupBox2.Controls.Add(this.buttonTextColor);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.comboBoxStyles);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // buttonBackColor
            // 
            resources.ApplyResources(this.buttonBackColor, "buttonBackColor");
            this.buttonBackColor.Name = "buttonBackColor";
            this.buttonBackColor.UseVisualStyleBackColor = true;
            this.buttonBackColor.Click += new System.EventHandler(this.buttonBackColor_Click);
            // 
            // labelBackColor
            // 
            resources.ApplyResources(this.labelBackColor, "labelBackColor");
            this.labelBackColor.Name = "labelBackColor";
            // 
            // checkBoxItalic
            // 
            resources.ApplyResources(this.checkBoxItalic, "checkBoxItalic");
            this.checkBoxItalic.Name = "checkBoxItalic";
            this.checkBoxItalic.UseVisualStyleBackColor = true;
            // 
            // checkBoxBold
            // 
            resources.ApplyResources(this.checkBoxBold, "checkBoxBold");
            this.checkBoxBold.Name = "checkBoxBold";
            this.checkBoxBold.UseVisualStyleBackColor = true;
            // 
            // buttonTextColor
            // 
            resources.ApplyResources(this.buttonTextColor, "buttonTextColor");
            this.buttonTextColor.Name = "buttonTextColor";
            this.buttonTextColor.UseVisualStyleBackColor = true;
            this.buttonTextColor.Click += new System.EventHandler(this.buttonTextColor_Click);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // comboBoxStyles
            // 
            this.comboBoxStyles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxStyles.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxStyles, "comboBoxStyles");
            this.comboBoxStyles.Name = "comboBoxStyles";
            this.comboBoxStyles.SelectedIndexChanged += new System.EventHandler(this.comboBoxStyles_SelectedIndexChanged);
            // 
            // checkBoxTabToSpaces
            // 
            resources.ApplyResources(this.checkBoxTabToSpaces, "checkBoxTabToSpaces");
            this.checkBoxTabToSpaces.Name = "checkBoxTabToSpaces";
            this.checkBoxTabToSpaces.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBoxTabSize
            // 
            resources.ApplyResources(this.textBoxTabSize, "textBoxTabSize");
            this.textBoxTabSize.Name = "textBoxTabSize";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.checkBoxCompletionMode);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // checkBoxCompletionMode
            // 
            resources.ApplyResources(this.checkBoxCompletionMode, "checkBoxCompletionMode");
            this.checkBoxCompletionMode.Name = "checkBoxCompletionMode";
            this.checkBoxCompletionMode.UseVisualStyleBackColor = true;
            // 
            // EditorOptionsPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.textBoxTabSize);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkBoxTabToSpaces);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.checkBoxWordWrap);
            this.Controls.Add(this.checkBoxShowRuler);
            this.Controls.Add(this.checkBoxShowWhitespace);
            this.Controls.Add(this.checkBoxShowLineNumbers);
            this.Name = "EditorOptionsPage";
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		private System.ComponentModel.IContainer components;

        private System.Windows.Forms.CheckBox checkBoxShowLineNumbers;
        private System.Windows.Forms.CheckBox checkBoxShowWhitespace;
        private System.Windows.Forms.CheckBox checkBoxShowRuler;
        private System.Windows.Forms.CheckBox checkBoxWordWrap;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkBoxItalic;
        private System.Windows.Forms.CheckBox checkBoxBold;
        private System.Windows.Forms.Button buttonTextColor;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox comboBoxStyles;
        private System.Windows.Forms.CheckBox checkBoxTabToSpaces;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxTabSize;
        private System.Windows.Forms.Button buttonBackColor;
        private System.Windows.Forms.Label labelBackColor;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkBoxCompletionMode;
        #endregion
	}
}
