/*
 * Lets the user pick an old and a new tool and an old and a new work object, and runs
 * RobtargetAdjust.Adjust for each pair its check accepts. The constructor fills the lists from the
 * RobtargetAdjust instance, with the task fixed and a module list headed by an all-modules entry
 * at index 0. Execute copies the module choice into OnlyModule, adjusts tools and then work
 * objects, and closes the control afterwards, as Cancel and closing the active project also do.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using System;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
	/// <summary> Tool control </summary>
	public class RobtargetAdjustControl : UserControl
	{
		/// <summary>
		/// Supplies the name lists and performs the checks and adjustments; the selections are
		/// passed to it as combo box text.
		/// </summary>
		private RobtargetAdjust _robAdjust;

		/// <summary> Constructor </summary>
		internal RobtargetAdjustControl(RobtargetAdjust tool)
		{
			this.Text = "RobtargetAdjust";
			InitializeComponent();

			_robAdjust = tool;
			string[] tools = _robAdjust.GetTools();
			string[] wobjs = _robAdjust.GetWobjs();
			string[] modules = _robAdjust.GetModules();

			comboOldTool.Items.AddRange(tools);
			comboNewTool.Items.AddRange(tools);
			comboOldWobj.Items.AddRange(wobjs);
			comboNewWobj.Items.AddRange(wobjs);

			// The task list holds only the tool's own task and is disabled by the designer code,
			// so it only displays it.
			comboTask.Items.Add(_robAdjust.Task);
			comboTask.SelectedIndex = 0;
			// Index 0 stands for all modules; the handlers below map it to null.
			comboModule.Items.Add("<ALL>");
			comboModule.Items.AddRange(modules);
			comboModule.SelectedIndex = 0;

			// Preselects the module the tool already has; with no match the all-modules entry
			// stays selected, with several the last wins.
			for(int i = 0; i < comboModule.Items.Count; i++)
			{
				if(((string)comboModule.Items[i]).Equals(_robAdjust.Module))
				{
					// This raises comboModule_SelectedIndexChanged, which returns early because
					// the box is not focused, so Module is not written back.
					comboModule.SelectedIndex = i;
				}
			}

			if(Project.ActiveProject != null)
			{
				Project.ActiveProject.Closed += new EventHandler(ActiveProject_Closed);
			}
        }

		private void ActiveProject_Closed(object sender, EventArgs e)
		{
			CloseControl();
		}

		private void buttonClose_Click(object sender, EventArgs e)
		{
			CloseControl();
		}

		private async void buttonExecute_Click(object sender, EventArgs e)
		{
			// The button stays disabled while the awaited adjustments run, so a second click
			// cannot start another run.
			buttonExecute.Enabled = false;
			Cursor.Current = Cursors.WaitCursor;
			
			try
			{
				if(comboModule.SelectedIndex != 0)
					_robAdjust.OnlyModule = comboModule.Text;
				else
					_robAdjust.OnlyModule = null;

				// The tool pair runs first; the last argument of Adjust is false for tools and
				// true for work objects.
				if(_robAdjust.CheckTools(comboNewTool.Text, comboOldTool.Text))
					await _robAdjust.Adjust(comboOldTool.Text, comboNewTool.Text, checkBoxUpdateInstruction.Checked, false);

				if(_robAdjust.CheckWobjs(comboNewWobj.Text, comboOldWobj.Text))
					await _robAdjust.Adjust(comboOldWobj.Text, comboNewWobj.Text, checkBoxUpdateInstruction.Checked, true);
			}
			catch (Exception ex)
			{
				// After logging and reporting, control still falls through to restoring the cursor
				// and button and closing the control.
				ApplicationLogger.LogException(ex);
				ShellTaskDialog.ShowErrorMessage(Resource.GenericErrorMsg + Environment.NewLine + Resource.SeeOutput);
			}

			Cursor.Current = Cursors.Default;
			buttonExecute.Enabled = true;
			CloseControl();
		}

		private void comboData_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Re-evaluated whenever any of the four tool or work object selections changes.
			buttonExecute.Enabled = 
				(_robAdjust.CheckTools(comboNewTool.Text, comboOldTool.Text) || 
				 _robAdjust.CheckWobjs(comboNewWobj.Text, comboOldWobj.Text));
		}

		private void comboModule_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Only user selections write Module, immediately, while OnlyModule is set only when
			// Execute runs.
			if(!comboModule.Focused)
				return;
			
			if (comboModule.SelectedIndex == 0)
			{
				_robAdjust.Module = null;
			}
			else
			{
				_robAdjust.Module = comboModule.Text;
			}
		}

		/// <summary> Close the tool control </summary>
		private void CloseControl()
		{
			Form formParent = this.Parent as Form;
			if (formParent != null)
			{ // Standalone form: close the form
				formParent.Close();
			}
			else
			{ // Hosted in tool control form: close active tool control
				ToolControlServices.CloseActiveToolControl();
			}
		}

		/// <summary> Clean up resources </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			// A closed control no longer closes tool controls when the project closes.
			if(disposing && Project.ActiveProject != null)
			{
				Project.ActiveProject.Closed -= ActiveProject_Closed;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RobtargetAdjustControl));
            this.comboOldTool = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.comboNewTool = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.comboOldWobj = new System.Windows.Forms.ComboBox();
            this.comboNewWobj = new System.Windows.Forms.ComboBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonExecute = new System.Windows.Forms.Button();
            this.checkBoxUpdateInstruction = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.comboTask = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.comboModule = new System.Windows.Forms.ComboBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboOldTool
            // 
            resources.ApplyResources(this.comboOldTool, "comboOldTool");
            this.comboOldTool.FormattingEnabled = true;
            this.comboOldTool.Name = "comboOldTool";
            this.comboOldTool.SelectedIndexChanged += new System.EventHandler(this.comboData_SelectedIndexChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // comboNewTool
            // 
            resources.ApplyResources(this.comboNewTool, "comboNewTool");
            this.comboNewTool.FormattingEnabled = true;
            this.comboNewTool.Name = "comboNewTool";
            this.comboNewTool.SelectedIndexChanged += new System.EventHandler(this.comboData_SelectedIndexChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // comboOldWobj
            // 
            resources.ApplyResources(this.comboOldWobj, "comboOldWobj");
            this.comboOldWobj.FormattingEnabled = true;
            this.comboOldWobj.Name = "comboOldWobj";
            this.comboOldWobj.SelectedIndexChanged += new System.EventHandler(this.comboData_SelectedIndexChanged);
            // 
            // comboNewWobj
            // 
            resources.ApplyResources(this.comboNewWobj, "comboNewWobj");
            this.comboNewWobj.FormattingEnabled = true;
            this.comboNewWobj.Name = "comboNewWobj";
            this.comboNewWobj.SelectedIndexChanged += new System.EventHandler(this.comboData_SelectedIndexChanged);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonExecute
            // 
            resources.ApplyResources(this.buttonExecute, "buttonExecute");
            this.buttonExecute.Name = "buttonExecute";
            this.buttonExecute.UseVisualStyleBackColor = true;
            this.buttonExecute.Click += new System.EventHandler(this.buttonExecute_Click);
            // 
            // checkBoxUpdateInstruction
            // 
            resources.ApplyResources(this.checkBoxUpdateInstruction, "checkBoxUpdateInstruction");
            this.checkBoxUpdateInstruction.Checked = true;
            this.checkBoxUpdateInstruction.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxUpdateInstruction.Name = "checkBoxUpdateInstruction";
            this.checkBoxUpdateInstruction.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // comboTask
            // 
            resources.ApplyResources(this.comboTask, "comboTask");
            this.comboTask.FormattingEnabled = true;
            this.comboTask.Name = "comboTask";
            this.comboTask.DropDownStyle = ComboBoxStyle.Simple;
            this.comboTask.Enabled = false;
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // comboModule
            // 
            resources.ApplyResources(this.comboModule, "comboModule");
            this.comboModule.FormattingEnabled = true;
            this.comboModule.Name = "comboModule";
            this.comboModule.SelectedIndexChanged += new System.EventHandler(this.comboModule_SelectedIndexChanged);
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.comboOldTool, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.comboOldWobj, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.label3, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.comboTask, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.comboModule, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.label2, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.label5, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.comboNewTool, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.label4, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.comboNewWobj, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.label6, 1, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.buttonCancel);
            this.flowLayoutPanel1.Controls.Add(this.buttonExecute);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // RobtargetAdjustControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.checkBoxUpdateInstruction);
            this.Name = "RobtargetAdjustControl";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ComboBox comboOldTool;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboNewTool;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox comboOldWobj;
        private System.Windows.Forms.ComboBox comboNewWobj;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonExecute;
        private System.Windows.Forms.CheckBox checkBoxUpdateInstruction;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox comboTask;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox comboModule;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        #endregion
    }
}
