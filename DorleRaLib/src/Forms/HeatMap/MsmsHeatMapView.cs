using System;
using System.Linq;
using System.Windows.Forms;

namespace DorleRaLib.Forms.HeatMap
{
    /// <summary>
    /// The MS/MS heat map with a choice of the DIA isolation window (slice) it shows: a box above
    /// the map lists the slices by centre and width.
    /// </summary>
    public class MsmsHeatMapView : UserControl, IMsmsHeatMapView
    {
        private readonly ToolStripComboBox sliceBox = new ToolStripComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
        private (double isolWinCenter, double isolWinWidth)[] slices = new (double, double)[0];

        public MsmsHeatMapView(IHeatMapSettings heatMapSettings)
        {
            HeatMapControl = new HeatMapControl(heatMapSettings) {Dock = DockStyle.Fill};
            var toolStrip = new ToolStrip {Dock = DockStyle.Top};
            toolStrip.Items.Add(new ToolStripLabel("DIA window"));
            toolStrip.Items.Add(sliceBox);
            sliceBox.SelectedIndexChanged += (sender, args) => DiaSliceSelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            Controls.Add(HeatMapControl);
            Controls.Add(toolStrip);
            Dock = DockStyle.Fill;
        }

        public HeatMapControl HeatMapControl { get; }
        public event EventHandler DiaSliceSelectedIndexChanged;

        public int DiaSliceSelectedIndex
        {
            get => sliceBox.SelectedIndex;
            set => sliceBox.SelectedIndex = value;
        }

        public (double isolWinCenter, double isolWinWidth)[] Slices
        {
            get => slices;
            set
            {
                slices = value ?? new (double, double)[0];
                sliceBox.Items.Clear();
                sliceBox.Items.AddRange(slices.Select(s => (object) $"{s.Item1:0.##} – {s.Item2:0.##}").ToArray());
                if (slices.Length > 0)
                    sliceBox.SelectedIndex = 0;
            }
        }
    }
}
