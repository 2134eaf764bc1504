/*
 * Shows a single large label, for example a chemical element symbol, and holds the ChemElement it
 * stands for; Symbol and Element are set separately. Its MouseClick event is rerouted so clicks on
 * the label also reach subscribers.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Mol;

namespace DorleRaLib.Forms
{
	public class IsotopicLabelControl : UserControl
	{
		private Label label1;

		private System.ComponentModel.IContainer components = null;

		public IsotopicLabelControl()
		{
			InitializeComponent();
		}
		public ChemElement Element { get; set; }

		public string Symbol
		{
			set { label1.Text = value; }
		}
		
		/// <summary>
		/// Handlers are attached to the child controls present when subscribing; controls added
		/// later do not get them.
		/// </summary>
		public new event MouseEventHandler MouseClick
		{
			add
			{
					base.MouseClick += value;
					foreach (Control control in Controls)
					{
						control.MouseClick += value;
					}
			}
			remove
			{
					base.MouseClick -= value;
					foreach (Control control in Controls)
					{
						control.MouseClick -= value;
					}
			}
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
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(0, 63);
			this.label1.TabIndex = 0;
			// 
			// IsotopicLabelControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.label1);
			this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this.Name = "IsotopicLabelControl";
			this.Size = new System.Drawing.Size(661, 141);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

	}
}
