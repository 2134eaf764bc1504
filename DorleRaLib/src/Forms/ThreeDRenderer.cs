/*
 * A WinForms user control implementing IThreeDRenderer; the constructor applies its scaling,
 * margin and size through InitializeComponent, and Dispose releases the component container before
 * the base control.
 */
namespace DorleRaLib.Forms
{
    using DorleRaLibS.Graph;
    using System.ComponentModel;
    using System.Windows.Forms;

    public class ThreeDRenderer : UserControl, IThreeDRenderer
    {
        private IContainer components = null;

        public ThreeDRenderer()
        {
            this.InitializeComponent();
        }

        public void SetRotateTransform(double axisX, double axisY, double axisZ, double angle)
        {
        }

        public int PixelCount
        {
            get;
            set;
        }

        public void SaveImage()
        {
        }

        public void RefreshMe()
        {
        }

        public void LoadSettingsData(object data, object settings)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only when disposing and only if one was assigned.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(17F, 41F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Margin = new Padding(3, 4, 3, 4);
            this.Name = "ThreeDRenderer";
            this.Size = new System.Drawing.Size(741, 839);
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Forwards to Control.Invalidate(bool), whose flag controls whether child controls are
        /// invalidated too.
        /// </summary>
        void IThreeDRenderer.Invalidate(bool b) => this.Invalidate(b);
    }
}
