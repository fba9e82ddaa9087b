/*
 * Collects a name and attribute flags for a new module in a task, checks the name through a
 * caller-supplied function as the user types, and passes the name and flags to a caller-supplied
 * apply function. The check result drives CanApply, which raises CanApplyChanged so the hosting
 * dialog can follow it. The ReadOnly, ViewOnly and NoView boxes clear one another when checked,
 * and NoView also clears NoStepIn.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid.Controls
{
  public class NewModuleControl : UserControl, IDialogPageAsync, IDialogPageBase
  {
    private string _taskName;
    private bool _canApply;
    /// <summary>
    /// Caller-supplied name check that returns null when the name is acceptable and otherwise the
    /// error text to show beside the text box.
    /// </summary>
    private Func<string, Task<string>> _verifyApply;
    /// <summary>
    /// Caller-supplied creation step taking the name and flags, returning null on success or an
    /// error message.
    /// </summary>
    private Func<string, RobModuleAttributes, Task<string>> _apply;
    private IContainer components;
    private CheckBox m_checkBoxViewOnly;
    private CheckBox m_checkBoxReadOnly;
    private CheckBox m_checkBoxNoStepIn;
    private TextBox m_textBoxModuleName;
    private RadioButton m_radioButtonModuleSystem;
    private RadioButton m_radioButtonModuleProgram;
    private GroupBox groupBox1;
    private ErrorProvider errorProvider1;
    private CheckBox m_checkBoxNoView;

    public string Caption => Resource.CaptionCreateModule + ": " + this._taskName;

    public Bitmap Icon => null;

    /// <summary>
    /// Event handlers cannot return a Task, so exceptions are logged here because nothing else
    /// would observe them.
    /// </summary>
    private async void m_textBoxModuleName_TextChanged(object sender, EventArgs e)
    {
      try
      {
        await this.VerifyInput();
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }

    private async Task VerifyInput()
    {
      string error;
      try
      {
        error = await this._verifyApply(this.m_textBoxModuleName.Text);
      }
      catch (Exception ex)
      {
        // A throwing check is handled like a rejected name, with the exception message shown as
        // the error.
        error = ex.Message;
      }
      this.CanApply = error == null;
      this.errorProvider1.Clear();
      if (error == null)
        return;
      this.errorProvider1.SetError(this.m_textBoxModuleName, error);
    }

    public async Task<bool> ApplyAsync()
    {
      // Flags start empty, so a program module with no boxes checked gets no attributes, while
      // System plus NoStepIn gives Sys | NoStepIn.
      RobModuleAttributes attributes = 0;
      if (this.m_radioButtonModuleSystem.Checked)
        attributes |= RobModuleAttributes.Sys;
      if (this.m_checkBoxNoStepIn.Checked)
        attributes |= RobModuleAttributes.NoStepIn;
      if (this.m_checkBoxReadOnly.Checked)
        attributes |= RobModuleAttributes.ReadOnly;
      if (this.m_checkBoxViewOnly.Checked)
        attributes |= RobModuleAttributes.ViewOnly;
      if (this.m_checkBoxNoView.Checked)
        attributes |= RobModuleAttributes.NoView;
      // A failed creation is reported to the log and returns false, leaving the page open for
      // another try.
      string error = await this._apply(this.m_textBoxModuleName.Text, attributes);
      if (error != null)
      {
        DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(error, LogMessageSeverity.Error));
        return false;
      }
      return error == null;
    }

    public bool CanApply
    {
      get => this._canApply;
      set
      {
        this._canApply = value;
        if (this.CanApplyChanged == null)
          return;
        this.CanApplyChanged(this, EventArgs.Empty);
      }
    }

    public event EventHandler CanApplyChanged;

    public virtual bool WaitForApply => false;

    public event EventHandler Activated;

    /// <summary>
    /// The page is active once it is loaded into its dialog.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // The base load runs first, so listeners see a page whose controls are already loaded.
      this.Activated?.Invoke(this, EventArgs.Empty);
    }

    public NewModuleControl(string taskName, Func<string, Task<string>> verifyApply, Func<string, RobModuleAttributes, Task<string>> apply)
    {
      this._taskName = taskName;
      this._verifyApply = verifyApply;
      this._apply = apply;
      // The delegates are stored before the controls and their event handlers are wired up.
      this.InitializeComponent();
    }

    private void m_checkBoxReadOnly_CheckedChanged(object sender, EventArgs e)
    {
      // Only checking a box clears the others; clearing another box re-enters its handler, which
      // returns at once because that box is now unchecked.
      if (!this.m_checkBoxReadOnly.Checked)
        return;
      this.m_checkBoxViewOnly.Checked = false;
      this.m_checkBoxNoView.Checked = false;
    }

    private void m_checkBoxViewOnly_CheckedChanged(object sender, EventArgs e)
    {
      if (!this.m_checkBoxViewOnly.Checked)
        return;
      this.m_checkBoxReadOnly.Checked = false;
      this.m_checkBoxNoView.Checked = false;
    }

    private void m_checkBoxNoView_CheckedChanged(object sender, EventArgs e)
    {
      if (!this.m_checkBoxNoView.Checked)
        return;
      this.m_checkBoxReadOnly.Checked = false;
      this.m_checkBoxViewOnly.Checked = false;
      // NoStepIn has no handler of its own, so checking it afterwards leaves NoView set.
      this.m_checkBoxNoStepIn.Checked = false;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// The program radio button starts checked, so the default module type adds no Sys flag.
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NewModuleControl));
            this.m_radioButtonModuleSystem = new System.Windows.Forms.RadioButton();
            this.m_radioButtonModuleProgram = new System.Windows.Forms.RadioButton();
            this.m_checkBoxViewOnly = new System.Windows.Forms.CheckBox();
            this.m_checkBoxReadOnly = new System.Windows.Forms.CheckBox();
            this.m_checkBoxNoStepIn = new System.Windows.Forms.CheckBox();
            this.m_textBoxModuleName = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.m_checkBoxNoView = new System.Windows.Forms.CheckBox();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            System.Windows.Forms.GroupBox groupBox2 = new System.Windows.Forms.GroupBox();
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(this.m_radioButtonModuleSystem);
            groupBox2.Controls.Add(this.m_radioButtonModuleProgram);
            resources.ApplyResources(groupBox2, "m_groupBoxModuleType");
            groupBox2.Name = "m_groupBoxModuleType";
            groupBox2.TabStop = false;
            // 
            // m_radioButtonModuleSystem
            // 
            resources.ApplyResources(this.m_radioButtonModuleSystem, "m_radioButtonModuleSystem");
            this.m_radioButtonModuleSystem.Name = "m_radioButtonModuleSystem";
            this.m_radioButtonModuleSystem.UseVisualStyleBackColor = true;
            // 
            // m_radioButtonModuleProgram
            // 
            resources.ApplyResources(this.m_radioButtonModuleProgram, "m_radioButtonModuleProgram");
            this.m_radioButtonModuleProgram.Checked = true;
            this.m_radioButtonModuleProgram.Name = "m_radioButtonModuleProgram";
            this.m_radioButtonModuleProgram.TabStop = true;
            this.m_radioButtonModuleProgram.UseVisualStyleBackColor = true;
            // 
            // label
            // 
            resources.ApplyResources(label, "m_labelModuleName");
            label.Name = "m_labelModuleName";
            // 
            // m_checkBoxViewOnly
            // 
            resources.ApplyResources(this.m_checkBoxViewOnly, "m_checkBoxViewOnly");
            this.m_checkBoxViewOnly.Name = "m_checkBoxViewOnly";
            this.m_checkBoxViewOnly.UseVisualStyleBackColor = true;
            this.m_checkBoxViewOnly.CheckedChanged += new System.EventHandler(this.m_checkBoxViewOnly_CheckedChanged);
            // 
            // m_checkBoxReadOnly
            // 
            resources.ApplyResources(this.m_checkBoxReadOnly, "m_checkBoxReadOnly");
            this.m_checkBoxReadOnly.Name = "m_checkBoxReadOnly";
            this.m_checkBoxReadOnly.UseVisualStyleBackColor = true;
            this.m_checkBoxReadOnly.CheckedChanged += new System.EventHandler(this.m_checkBoxReadOnly_CheckedChanged);
            // 
            // m_checkBoxNoStepIn
            // 
            resources.ApplyResources(this.m_checkBoxNoStepIn, "m_checkBoxNoStepIn");
            this.m_checkBoxNoStepIn.Name = "m_checkBoxNoStepIn";
            this.m_checkBoxNoStepIn.UseVisualStyleBackColor = true;
            // 
            // m_textBoxModuleName
            // 
            resources.ApplyResources(this.m_textBoxModuleName, "m_textBoxModuleName");
            this.m_textBoxModuleName.Name = "m_textBoxModuleName";
            this.m_textBoxModuleName.TextChanged += new System.EventHandler(this.m_textBoxModuleName_TextChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.m_checkBoxNoView);
            this.groupBox1.Controls.Add(this.m_checkBoxReadOnly);
            this.groupBox1.Controls.Add(this.m_checkBoxViewOnly);
            this.groupBox1.Controls.Add(this.m_checkBoxNoStepIn);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // m_checkBoxNoView
            // 
            resources.ApplyResources(this.m_checkBoxNoView, "m_checkBoxNoView");
            this.m_checkBoxNoView.Name = "m_checkBoxNoView";
            this.m_checkBoxNoView.UseVisualStyleBackColor = true;
            this.m_checkBoxNoView.CheckedChanged += new System.EventHandler(this.m_checkBoxNoView_CheckedChanged);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // NewModuleControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.m_textBoxModuleName);
            this.Controls.Add(groupBox2);
            this.Controls.Add(label);
            this.Name = "NewModuleControl";
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
