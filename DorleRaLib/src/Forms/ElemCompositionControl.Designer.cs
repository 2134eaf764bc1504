namespace DorleRaLib.Forms
{
    partial class ElemCompositionControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ElemCompositionControl));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.toolStrip4 = new System.Windows.Forms.ToolStrip();
            this.chargeBox = new System.Windows.Forms.ToolStripTextBox();
            this.massToleranceBox = new System.Windows.Forms.ToolStripTextBox();
            this.unitBox = new System.Windows.Forms.ToolStripComboBox();
            this.addButton = new System.Windows.Forms.ToolStripButton();
            this.removeButton = new System.Windows.Forms.ToolStripButton();
            this.setMinButton = new System.Windows.Forms.ToolStripButton();
            this.setMaxButton = new System.Windows.Forms.ToolStripButton();
            this.minDuBox = new System.Windows.Forms.ToolStripTextBox();
            this.maxDuBox = new System.Windows.Forms.ToolStripTextBox();
            this.nitrogenRuleBox = new System.Windows.Forms.ToolStripComboBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.massBox = new System.Windows.Forms.ToolStripTextBox();
            this.maxResultsBox = new System.Windows.Forms.ToolStripTextBox();
            this.calculate1Button = new System.Windows.Forms.ToolStripButton();
            this.cancel1Button = new System.Windows.Forms.ToolStripButton();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.toolStrip2 = new System.Windows.Forms.ToolStrip();
            this.loadMassesButton = new System.Windows.Forms.ToolStripButton();
            this.deleteButton = new System.Windows.Forms.ToolStripButton();
            this.calculate2Button = new System.Windows.Forms.ToolStripButton();
            this.cancel2Button = new System.Windows.Forms.ToolStripButton();
            this.annotateButton = new System.Windows.Forms.ToolStripButton();
            this.elementsTable = new BaseLib.Forms.Table.TableView();
            this.resultsTableView1 = new BaseLib.Forms.Table.TableView();
            this.resultsTableView2 = new BaseLib.Forms.Table.TableView();
            this.clearAnnotationButton = new System.Windows.Forms.ToolStripButton();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.toolStrip4.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.toolStrip2.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.progressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 410);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(835, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // progressBar1
            // 
            this.progressBar1.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(100, 16);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.elementsTable);
            this.splitContainer1.Panel1.Controls.Add(this.toolStrip4);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
            this.splitContainer1.Size = new System.Drawing.Size(835, 410);
            this.splitContainer1.SplitterDistance = 401;
            this.splitContainer1.TabIndex = 1;
            // 
            // toolStrip4
            // 
            this.toolStrip4.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.chargeBox,
            this.massToleranceBox,
            this.unitBox,
            this.addButton,
            this.removeButton,
            this.setMinButton,
            this.setMaxButton,
            this.minDuBox,
            this.maxDuBox,
            this.nitrogenRuleBox});
            this.toolStrip4.Location = new System.Drawing.Point(0, 0);
            this.toolStrip4.Name = "toolStrip4";
            this.toolStrip4.Size = new System.Drawing.Size(401, 27);
            this.toolStrip4.TabIndex = 5;
            this.toolStrip4.Text = "toolStrip4";
            // 
            // chargeBox
            // 
            this.chargeBox.Name = "chargeBox";
            this.chargeBox.Size = new System.Drawing.Size(20, 27);
            this.chargeBox.Text = "1";
            this.chargeBox.ToolTipText = "Charge";
            // 
            // massToleranceBox
            // 
            this.massToleranceBox.Name = "massToleranceBox";
            this.massToleranceBox.Size = new System.Drawing.Size(60, 27);
            this.massToleranceBox.Text = "1";
            this.massToleranceBox.ToolTipText = "Tolerance";
            // 
            // unitBox
            // 
            this.unitBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.unitBox.Items.AddRange(new object[] {
            "mDa",
            "ppm"});
            this.unitBox.Name = "unitBox";
            this.unitBox.Size = new System.Drawing.Size(75, 27);
            this.unitBox.ToolTipText = "Unit";
            // 
            // addButton
            // 
            this.addButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.addButton.Image = global::DorleRaLib.Properties.Resources.addButton;
            this.addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(23, 24);
            this.addButton.Text = "addButton";
            this.addButton.ToolTipText = "Add element";
            // 
            // removeButton
            // 
            this.removeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.removeButton.Image = global::DorleRaLib.Properties.Resources.removeButton;
            this.removeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(23, 24);
            this.removeButton.Text = "removeButton";
            this.removeButton.ToolTipText = "Remove element";
            // 
            // setMinButton
            // 
            this.setMinButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.setMinButton.Image = ((System.Drawing.Image)(resources.GetObject("setMinButton.Image")));
            this.setMinButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.setMinButton.Name = "setMinButton";
            this.setMinButton.Size = new System.Drawing.Size(23, 24);
            this.setMinButton.Text = "MIn";
            this.setMinButton.ToolTipText = "Set minimum";
            // 
            // setMaxButton
            // 
            this.setMaxButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.setMaxButton.Image = ((System.Drawing.Image)(resources.GetObject("setMaxButton.Image")));
            this.setMaxButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.setMaxButton.Name = "setMaxButton";
            this.setMaxButton.Size = new System.Drawing.Size(23, 24);
            this.setMaxButton.Text = "Max";
            this.setMaxButton.ToolTipText = "Set maximum";
            // 
            // minDuBox
            // 
            this.minDuBox.Name = "minDuBox";
            this.minDuBox.Size = new System.Drawing.Size(50, 27);
            this.minDuBox.Text = "-1";
            this.minDuBox.ToolTipText = "Min DU";
            // 
            // maxDuBox
            // 
            this.maxDuBox.Name = "maxDuBox";
            this.maxDuBox.Size = new System.Drawing.Size(50, 27);
            this.maxDuBox.Text = "100";
            this.maxDuBox.ToolTipText = "Max DU";
            // 
            // nitrogenRuleBox
            // 
            this.nitrogenRuleBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.nitrogenRuleBox.Items.AddRange(new object[] {
            "No filter",
            "Odd electron ions",
            "Even electron ions"});
            this.nitrogenRuleBox.Name = "nitrogenRuleBox";
            this.nitrogenRuleBox.Size = new System.Drawing.Size(121, 23);
            this.nitrogenRuleBox.ToolTipText = "Electron pairing";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(430, 410);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.resultsTableView1);
            this.tabPage1.Controls.Add(this.toolStrip1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(422, 384);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Single mass";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.massBox,
            this.maxResultsBox,
            this.calculate1Button,
            this.cancel1Button});
            this.toolStrip1.Location = new System.Drawing.Point(3, 3);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(416, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // massBox
            // 
            this.massBox.Name = "massBox";
            this.massBox.Size = new System.Drawing.Size(120, 25);
            this.massBox.Text = "123.1";
            this.massBox.ToolTipText = "Mass";
            // 
            // maxResultsBox
            // 
            this.maxResultsBox.Name = "maxResultsBox";
            this.maxResultsBox.Size = new System.Drawing.Size(50, 25);
            this.maxResultsBox.Text = "20";
            this.maxResultsBox.ToolTipText = "Max. results";
            // 
            // calculate1Button
            // 
            this.calculate1Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.calculate1Button.Image = global::DorleRaLib.Properties.Resources.relayoutButton_Image;
            this.calculate1Button.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.calculate1Button.Name = "calculate1Button";
            this.calculate1Button.Size = new System.Drawing.Size(23, 22);
            this.calculate1Button.Text = "calculate1Button";
            this.calculate1Button.ToolTipText = "Calculate";
            // 
            // cancel1Button
            // 
            this.cancel1Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cancel1Button.Image = global::DorleRaLib.Properties.Resources.removeNodesButton_Image;
            this.cancel1Button.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cancel1Button.Name = "cancel1Button";
            this.cancel1Button.Size = new System.Drawing.Size(23, 22);
            this.cancel1Button.Text = "cancel1Button";
            this.cancel1Button.ToolTipText = "Cancel";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.resultsTableView2);
            this.tabPage2.Controls.Add(this.toolStrip2);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(422, 384);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Mass list";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // toolStrip2
            // 
            this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loadMassesButton,
            this.deleteButton,
            this.calculate2Button,
            this.cancel2Button,
            this.annotateButton,
            this.clearAnnotationButton});
            this.toolStrip2.Location = new System.Drawing.Point(3, 3);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.Size = new System.Drawing.Size(416, 25);
            this.toolStrip2.TabIndex = 0;
            this.toolStrip2.Text = "toolStrip2";
            // 
            // loadMassesButton
            // 
            this.loadMassesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.loadMassesButton.Image = global::DorleRaLib.Properties.Resources.loadFromFileButton;
            this.loadMassesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.loadMassesButton.Name = "loadMassesButton";
            this.loadMassesButton.Size = new System.Drawing.Size(23, 22);
            this.loadMassesButton.ToolTipText = "Load masses";
            // 
            // deleteButton
            // 
            this.deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.deleteButton.Image = global::DorleRaLib.Properties.Resources.removeButton;
            this.deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(23, 22);
            this.deleteButton.Text = "toolStripButton8";
            this.deleteButton.ToolTipText = "Delete";
            // 
            // calculate2Button
            // 
            this.calculate2Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.calculate2Button.Image = global::DorleRaLib.Properties.Resources.refreshButton;
            this.calculate2Button.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.calculate2Button.Name = "calculate2Button";
            this.calculate2Button.Size = new System.Drawing.Size(23, 22);
            this.calculate2Button.Text = "toolStripButton9";
            this.calculate2Button.ToolTipText = "Calculate";
            // 
            // cancel2Button
            // 
            this.cancel2Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cancel2Button.Image = global::DorleRaLib.Properties.Resources.removeNodesButton_Image;
            this.cancel2Button.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cancel2Button.Name = "cancel2Button";
            this.cancel2Button.Size = new System.Drawing.Size(23, 22);
            this.cancel2Button.Text = "toolStripButton10";
            this.cancel2Button.ToolTipText = "Cancel";
            // 
            // annotateButton
            // 
            this.annotateButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.annotateButton.Image = ((System.Drawing.Image)(resources.GetObject("annotateButton.Image")));
            this.annotateButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.annotateButton.Name = "annotateButton";
            this.annotateButton.Size = new System.Drawing.Size(23, 22);
            this.annotateButton.Text = "annotateButton";
            this.annotateButton.ToolTipText = "Annotate";
            // 
            // elementsTable
            // 
            this.elementsTable.ColumnHeaderHeight = 26;
            this.elementsTable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementsTable.HasSelectionAgent = false;
            this.elementsTable.Location = new System.Drawing.Point(0, 27);
            this.elementsTable.Margin = new System.Windows.Forms.Padding(0);
            this.elementsTable.MultiSelect = true;
            this.elementsTable.Name = "elementsTable";
            this.elementsTable.RowHeaderWidth = 70;
            this.elementsTable.Size = new System.Drawing.Size(401, 383);
            this.elementsTable.Sortable = true;
            this.elementsTable.TabIndex = 4;
            this.elementsTable.TableModel = null;
            this.elementsTable.VisibleX = 0;
            this.elementsTable.VisibleY = 0;
            // 
            // resultsTableView1
            // 
            this.resultsTableView1.ColumnHeaderHeight = 26;
            this.resultsTableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultsTableView1.HasSelectionAgent = false;
            this.resultsTableView1.Location = new System.Drawing.Point(3, 28);
            this.resultsTableView1.Margin = new System.Windows.Forms.Padding(0);
            this.resultsTableView1.MultiSelect = true;
            this.resultsTableView1.Name = "resultsTableView1";
            this.resultsTableView1.RowHeaderWidth = 70;
            this.resultsTableView1.Size = new System.Drawing.Size(416, 353);
            this.resultsTableView1.Sortable = true;
            this.resultsTableView1.TabIndex = 5;
            this.resultsTableView1.TableModel = null;
            this.resultsTableView1.VisibleX = 0;
            this.resultsTableView1.VisibleY = 0;
            // 
            // resultsTableView2
            // 
            this.resultsTableView2.ColumnHeaderHeight = 26;
            this.resultsTableView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultsTableView2.HasSelectionAgent = false;
            this.resultsTableView2.Location = new System.Drawing.Point(3, 28);
            this.resultsTableView2.Margin = new System.Windows.Forms.Padding(0);
            this.resultsTableView2.MultiSelect = true;
            this.resultsTableView2.Name = "resultsTableView2";
            this.resultsTableView2.RowHeaderWidth = 70;
            this.resultsTableView2.Size = new System.Drawing.Size(416, 353);
            this.resultsTableView2.Sortable = true;
            this.resultsTableView2.TabIndex = 5;
            this.resultsTableView2.TableModel = null;
            this.resultsTableView2.VisibleX = 0;
            this.resultsTableView2.VisibleY = 0;
            // 
            // clearAnnotationButton
            // 
            this.clearAnnotationButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.clearAnnotationButton.Image = ((System.Drawing.Image)(resources.GetObject("clearAnnotationButton.Image")));
            this.clearAnnotationButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.clearAnnotationButton.Name = "clearAnnotationButton";
            this.clearAnnotationButton.Size = new System.Drawing.Size(23, 22);
            this.clearAnnotationButton.Text = "toolStripButton1";
            this.clearAnnotationButton.ToolTipText = "Clear annotation";
            // 
            // ElemCompositionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "ElemCompositionControl";
            this.Size = new System.Drawing.Size(835, 432);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.toolStrip4.ResumeLayout(false);
            this.toolStrip4.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private BaseLib.Forms.Table.TableView elementsTable;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private BaseLib.Forms.Table.TableView resultsTableView1;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.TabPage tabPage2;
        private BaseLib.Forms.Table.TableView resultsTableView2;
        private System.Windows.Forms.ToolStrip toolStrip2;
        private System.Windows.Forms.ToolStrip toolStrip4;
        private System.Windows.Forms.ToolStripButton addButton;
        private System.Windows.Forms.ToolStripButton removeButton;
        private System.Windows.Forms.ToolStripButton setMinButton;
        private System.Windows.Forms.ToolStripButton setMaxButton;
        private System.Windows.Forms.ToolStripTextBox minDuBox;
        private System.Windows.Forms.ToolStripTextBox maxDuBox;
        private System.Windows.Forms.ToolStripTextBox massBox;
        private System.Windows.Forms.ToolStripTextBox maxResultsBox;
        private System.Windows.Forms.ToolStripButton calculate1Button;
        private System.Windows.Forms.ToolStripButton cancel1Button;
        private System.Windows.Forms.ToolStripButton loadMassesButton;
        private System.Windows.Forms.ToolStripButton deleteButton;
        private System.Windows.Forms.ToolStripButton calculate2Button;
        private System.Windows.Forms.ToolStripButton cancel2Button;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripProgressBar progressBar1;
        private System.Windows.Forms.ToolStripTextBox chargeBox;
        private System.Windows.Forms.ToolStripTextBox massToleranceBox;
        private System.Windows.Forms.ToolStripComboBox unitBox;
        private System.Windows.Forms.ToolStripComboBox nitrogenRuleBox;
        private System.Windows.Forms.ToolStripButton annotateButton;
        private System.Windows.Forms.ToolStripButton clearAnnotationButton;
    }
}
