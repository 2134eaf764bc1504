/*
 * A plain WinForms window that holds a reference to the main window. When it closes, it asks the
 * main window to take back its results view and clears the main window's FormData.AuxWindow
 * reference.
 */
using System;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    public class DorleRaAuxForm : Form
    {

        private readonly IDorleRaMainForm mainWindow;
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// The mainWindow argument is stored without a null check, and OnClosed dereferences it.
        /// </summary>
        public DorleRaAuxForm(IDorleRaMainForm mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;
        }

        protected override void OnClosed(EventArgs e)
        {
            mainWindow.GetResultsWindowBack();
            mainWindow.FormData.AuxWindow = null;

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // DorleRaAuxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(697, 534);
            this.Name = "DorleRaAuxForm";
            this.Text = "DorleRa auxiliary window";
            this.ResumeLayout(false);

        }
    }
}
