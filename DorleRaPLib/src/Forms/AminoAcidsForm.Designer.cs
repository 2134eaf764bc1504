using System.ComponentModel;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    partial class AminoAcidsForm
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AminoAcidsForm));
            this.tableView1 = new BaseLib.Forms.Table.TableView();
            this.SuspendLayout();
            // 
            // tableView1
            // 
            this.tableView1.ColumnHeaderHeight = 26;
            this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableView1.HasSelectionAgent = false;
            this.tableView1.Location = new System.Drawing.Point(0, 0);
            this.tableView1.Margin = new System.Windows.Forms.Padding(0);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(605, 372);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 3;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // AminoAcidsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(605, 372);
            this.Controls.Add(this.tableView1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AminoAcidsForm";
            this.Text = "Amino acids";
            this.ResumeLayout(false);

        }
        private BaseLib.Forms.Table.TableView tableView1;

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        readonly IContainer components = null;
    }
}
