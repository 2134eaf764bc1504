/*
 * Builds a control that loads a 3D renderer by reflection and surrounds it with a horizontal angle
 * slider, a vertical angle slider, an axis view beside each, and three text boxes. A slider change
 * writes its value into a text box. A change in either angle box calls SetAngles, which reads both
 * clamped angles, combines a Z rotation and a Y rotation into one quaternion, and passes it to the
 * renderer as an axis and a degree angle. The pixel box sets the renderer's PixelCount. When the
 * renderer could not be created, these handlers return without doing anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Num.Space;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Hosts a 3D renderer created at runtime, with two rotation angles and a resolution set by
    /// sliders and text boxes. The text boxes hold the values that count: sliders only write into
    /// them.
    /// </summary>
    public class ThreeDViewer : UserControl
    {
        #region fileds

        /// <summary>
        /// Assigned only in the constructor, before any handler is attached, so handlers never see
        /// it change.
        /// </summary>
        internal readonly IThreeDRenderer ThreeDControl;

        private TableLayoutPanel tableLayoutPanel1;
        private Panel topAxisHost;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private Panel rightAxisHost;
        private SliderControl rightSlider;
        private SliderControl topSlider;
        private TextBox pixelsTextBox;
        private TextBox topTextBox;
        private TextBox rightTextBox;
        private Panel mainPanel;
        private IContainer components = null;

        #endregion

        #region create and destroy

        public ThreeDViewer(IThreeDViewerSettings settings, IThreeDViewerData data)
        {
            // Must run first, because mainPanel, the axis hosts, the sliders and the text boxes
            // are all created there.
            InitializeComponent();

            // Returns null if the renderer cannot be created. ThreeDControl then stays null, and
            // every member that uses it must check for null first.
            var renderControl = GetRenderControl();

            if (renderControl != null)
            {
                renderControl.Margin = new Padding(0);
                renderControl.Dock = DockStyle.Fill;
                mainPanel.Controls.Add(renderControl);

                // This cast is outside the try in GetRenderControl, so a created control that does
                // not implement IThreeDRenderer throws here.
                ThreeDControl = (IThreeDRenderer)renderControl;
                // No angle or pixel value is pushed to the renderer here, so it starts with
                // whatever LoadSettingsData sets up.
                ThreeDControl.LoadSettingsData(data, settings);
            }

            // This range matches the clamp in ZAngle, so the axis labels cover every angle that
            // can be applied.
            var xAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                Font = new Font2("Lucida Sans Unicode", 8f, FontStyle2.Regular),
                ForeColor = Color2.Black,
                TotalMin = -180d,
                TotalMax = 180d,
                ZoomMin = -180d,
                ZoomMax = 180d
            };

            topAxisHost.Controls.Add(BasicControl.CreateControl(xAxis));

            // This range matches the clamp in YAngle and the range of rightSlider.
            var yAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                Font = new Font2("Lucida Sans Unicode", 8f, FontStyle2.Regular),
                ForeColor = Color2.Black,
                TotalMin = -90d,
                TotalMax = 90d,
                ZoomMin = -90d,
                ZoomMax = 90d,
                Positioning = AxisPositioning.Right,
                Reverse = true
            };

            rightAxisHost.Controls.Add(BasicControl.CreateControl(yAxis));

            // Slider changes flow into the text boxes, whose TextChanged handlers apply the
            // rotation. Typing in a box does not move its slider.
            rightSlider.ValueChanged += RightSlider_OnValueChanged;
            topSlider.ValueChanged += TopSlider_OnValueChanged;

            // These handlers are attached after InitializeComponent has set the texts "0", "0" and
            // "300". Those start values therefore never reach SetAngles or PixelCount.
            rightTextBox.TextChanged += RightTextBox_OnTextChanged;
            topTextBox.TextChanged += TopTextBox_OnTextChanged;

            pixelsTextBox.TextChanged += PixelsTextBox_OnTextChanged;
        }

        private static Control GetRenderControl()
        {
            // Any failure to load the assembly or create the type is swallowed and reported as a
            // null control.
            try
            {
                // CreateInstance with an assembly name and a type name returns a handle. Unwrap
                // gives the object, and a result that is not a Control makes the cast throw inside
                // this try, so null is returned.
                var obj = Activator.CreateInstance("DorleRaRenderWpf", "DorleRaRenderWpf.ThreeDRendererWpf");
                return (Control)obj.Unwrap();
            }
            catch (Exception)
            {
            }

            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // Only the components container is disposed here. Child controls, including the
                // renderer in mainPanel, are disposed by base.Dispose through the Controls
                // collection.
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The outer table has three rows (57, 57, fill) and two columns (fill, 102). Row 0 holds
        /// the top axis and topTextBox, and row 1 holds topSlider and rightTextBox. Row 2 holds
        /// mainPanel and a column with the vertical slider and axis above pixelsTextBox.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.topAxisHost = new Panel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.rightAxisHost = new Panel();
            this.rightSlider = new SliderControl();
            this.pixelsTextBox = new TextBox();
            this.topSlider = new SliderControl();
            this.topTextBox = new TextBox();
            this.rightTextBox = new TextBox();
            this.mainPanel = new Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.BackColor = Color.White;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102f));
            this.tableLayoutPanel1.Controls.Add(this.topAxisHost, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.topSlider, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.topTextBox, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.rightTextBox, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.mainPanel, 0, 2);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 57f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 57f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel1.Size = new Size(1125, 1356);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // topAxisHost
            // 
            this.topAxisHost.Dock = DockStyle.Fill;
            this.topAxisHost.Location = new Point(22, 0);
            this.topAxisHost.Margin = new Padding(22, 0, 22, 0);
            this.topAxisHost.Name = "topAxisHost";
            this.topAxisHost.Size = new Size(979, 57);
            this.topAxisHost.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel2.Controls.Add(this.tableLayoutPanel3, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.pixelsTextBox, 0, 1);
            this.tableLayoutPanel2.Dock = DockStyle.Fill;
            this.tableLayoutPanel2.Location = new Point(1023, 114);
            this.tableLayoutPanel2.Margin = new Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 57f));
            this.tableLayoutPanel2.Size = new Size(102, 1242);
            this.tableLayoutPanel2.TabIndex = 1;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.BackColor = Color.White;
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel3.Controls.Add(this.rightAxisHost, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.rightSlider, 0, 0);
            this.tableLayoutPanel3.Dock = DockStyle.Fill;
            this.tableLayoutPanel3.Location = new Point(0, 0);
            this.tableLayoutPanel3.Margin = new Padding(0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel3.Size = new Size(102, 1185);
            this.tableLayoutPanel3.TabIndex = 0;
            // 
            // rightAxisHost
            // 
            this.rightAxisHost.Dock = DockStyle.Fill;
            this.rightAxisHost.Location = new Point(51, 25);
            this.rightAxisHost.Margin = new Padding(0, 25, 0, 25);
            this.rightAxisHost.Name = "rightAxisHost";
            this.rightAxisHost.Size = new Size(51, 1135);
            this.rightAxisHost.TabIndex = 0;
            // 
            // rightSlider
            // 
            this.rightSlider.BackColor = Color.White;
            this.rightSlider.Dock = DockStyle.Fill;
            this.rightSlider.Location = new Point(0, 0);
            this.rightSlider.Margin = new Padding(0);
            this.rightSlider.Maximum = 90d;
            this.rightSlider.Minimum = -90d;
            this.rightSlider.Name = "rightSlider";
            this.rightSlider.Orientation = Orientation.Vertical;
            this.rightSlider.Size = new Size(51, 1185);
            this.rightSlider.TabIndex = 1;
            this.rightSlider.TickFrequency = 0;
            this.rightSlider.TickStyle = TickStyle.None;
            this.rightSlider.Value = 0d;
            // 
            // pixelsTextBox
            // 
            this.pixelsTextBox.Dock = DockStyle.Fill;
            this.pixelsTextBox.Location = new Point(0, 1185);
            this.pixelsTextBox.Margin = new Padding(0);
            this.pixelsTextBox.Name = "pixelsTextBox";
            this.pixelsTextBox.Size = new Size(102, 47);
            this.pixelsTextBox.TabIndex = 1;
            this.pixelsTextBox.Text = "300";
            // 
            // topSlider
            // 
            this.topSlider.BackColor = Color.White;
            this.topSlider.Dock = DockStyle.Fill;
            this.topSlider.Location = new Point(0, 57);
            this.topSlider.Margin = new Padding(0);
            this.topSlider.Maximum = 180d;
            this.topSlider.Minimum = -180d;
            this.topSlider.Name = "topSlider";
            this.topSlider.Orientation = Orientation.Horizontal;
            this.topSlider.Size = new Size(1023, 57);
            this.topSlider.TabIndex = 2;
            this.topSlider.TickFrequency = 0;
            this.topSlider.TickStyle = TickStyle.None;
            this.topSlider.Value = 0d;
            // 
            // topTextBox
            // 
            this.topTextBox.Dock = DockStyle.Fill;
            this.topTextBox.Location = new Point(1023, 0);
            this.topTextBox.Margin = new Padding(0);
            this.topTextBox.Name = "topTextBox";
            this.topTextBox.Size = new Size(102, 47);
            this.topTextBox.TabIndex = 4;
            this.topTextBox.Text = "0";
            // 
            // rightTextBox
            // 
            this.rightTextBox.Dock = DockStyle.Fill;
            this.rightTextBox.Location = new Point(1023, 57);
            this.rightTextBox.Margin = new Padding(0);
            this.rightTextBox.Name = "rightTextBox";
            this.rightTextBox.Size = new Size(102, 47);
            this.rightTextBox.TabIndex = 5;
            this.rightTextBox.Text = "0";
            // 
            // mainPanel
            // 
            this.mainPanel.Dock = DockStyle.Fill;
            this.mainPanel.Location = new Point(0, 114);
            this.mainPanel.Margin = new Padding(0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new Size(1023, 1242);
            this.mainPanel.TabIndex = 6;
            // 
            // ThreeDViewer
            // 
            this.AutoScaleDimensions = new SizeF(17f, 41f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(8, 9, 8, 9);
            this.Name = "ThreeDViewer";
            this.Size = new Size(1125, 1356);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        #region eventhandler

        private void RightSlider_OnValueChanged(object sender, EventArgs e)
        {
            // ToString and the double.TryParse in YAngle both use the current culture, so slider
            // values parse back even where the decimal separator is a comma.
            rightTextBox.Text = rightSlider.Value.ToString();
        }

        private void TopSlider_OnValueChanged(object sender, EventArgs e)
        {
            topTextBox.Text = topSlider.Value.ToString();
        }

        private void TopTextBox_OnTextChanged(object sender, EventArgs e)
        {
            // SetAngles reads both boxes, so each change rebuilds the whole rotation from the two
            // angles instead of adding to the last one.
            SetAngles();
        }

        private void RightTextBox_OnTextChanged(object sender, EventArgs e)
        {
            SetAngles();
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Unparsable text gives 0, and the value is clamped to [-180, 180]. For example, "250"
        /// gives 180.
        /// </summary>
        private double ZAngle
        {
            get
            {
                var isDouble = double.TryParse(topTextBox.Text, out var angle);

                if (!isDouble)
                {
                    return 0;
                }

                // Max then Min clamps from both sides. For example, -300 becomes -180, while 45
                // passes through unchanged.
                angle = Math.Max(angle, -180);
                angle = Math.Min(angle, 180);

                return angle;
            }
        }

        /// <summary>
        /// Unparsable text gives 0, and the value is clamped to [-90, 90].
        /// </summary>
        private double YAngle
        {
            get
            {
                var isDouble = double.TryParse(rightTextBox.Text, out var angle);

                if (!isDouble)
                {
                    return 0;
                }

                // For example, "120" gives 90 and "-95" gives -90.
                angle = Math.Max(angle, -90);
                angle = Math.Min(angle, 90);

                return angle;
            }
        }

        private void SetAngles()
        {
            if (ThreeDControl == null)
            {
                return;
            }

            // Both angles are narrowed to float, as the Quat constructor requires.
            var qY = new Quat(new Vector3F(0, 1, 0), (float)YAngle);
            var qZ = new Quat(new Vector3F(0, 0, 1), (float)ZAngle);

            // Quaternion products do not commute, so swapping qZ and qY gives a different
            // orientation for most angle pairs.
            var q = qZ.Multiply(qY);

            var axisAngle = q.ToAxisAngle();

            // ToAxisAngle returns radians, but the renderer is given degrees. For example, π/2
            // becomes 90.
            ThreeDControl.SetRotateTransform(axisAngle.x, axisAngle.y, axisAngle.z, axisAngle.angle / Math.PI * 180);
            // Passing true also invalidates the renderer's child controls, so the whole render
            // area repaints with the new transform.
            ThreeDControl.Invalidate(true);
        }

        private void PixelsTextBox_OnTextChanged(object sender, EventArgs e)
        {
            if (ThreeDControl == null)
            {
                return;
            }

            // Unparsable text returns early and keeps the previous PixelCount. This differs from
            // the angles, which fall back to 0.
            var isInt = int.TryParse(pixelsTextBox.Text, out var pixel);

            if (!isInt)
            {
                return;
            }

            // Clamped to [10, 4000]. For example, "5" gives 10 and "9000" gives 4000.
            pixel = Math.Max(pixel, 10);
            pixel = Math.Min(pixel, 4000);

            // The renderer gets a value from 10 to 4000. For example, "300" is passed on
            // unchanged.
            ThreeDControl.PixelCount = pixel;
        }

        #endregion
    }
}
