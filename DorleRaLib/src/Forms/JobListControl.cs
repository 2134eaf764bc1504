/*
 * Designer-built layout with a toolbar holding one Properties image button above a table view that
 * fills the rest. No handler or data is attached to either here.
 */
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Forms.Table;

namespace DorleRaLib.Forms
{
	public class JobListControl : UserControl
	{
		private ToolStrip toolStrip1;
		private ToolStripButton propertiesButton;
		private TableView tableView1;

		private System.ComponentModel.IContainer components = null;

		public JobListControl()
		{
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JobListControl));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.propertiesButton = new System.Windows.Forms.ToolStripButton();
			this.tableView1 = new BaseLib.Forms.Table.TableView();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.propertiesButton});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(266, 25);
			this.toolStrip1.TabIndex = 0;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// propertiesButton
			// 
			this.propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.propertiesButton.Image = ((System.Drawing.Image)(resources.GetObject("propertiesButton.Image")));
			this.propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.propertiesButton.Name = "propertiesButton";
			this.propertiesButton.Size = new System.Drawing.Size(23, 22);
			this.propertiesButton.ToolTipText = "Properties";
			// 
			// tableView1
			// 
			this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableView1.Location = new System.Drawing.Point(0, 25);
			this.tableView1.Margin = new System.Windows.Forms.Padding(0);
			this.tableView1.Name = "tableView1";
			this.tableView1.Size = new System.Drawing.Size(266, 229);
			this.tableView1.TabIndex = 1;
			this.tableView1.Text = "button1";
			// 
			// JobListControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.tableView1);
			this.Controls.Add(this.toolStrip1);
			this.Name = "JobListControl";
			this.Size = new System.Drawing.Size(266, 254);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
