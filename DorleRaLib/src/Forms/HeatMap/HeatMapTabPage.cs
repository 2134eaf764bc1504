namespace DorleRaLib.Forms.HeatMap {
    #region Using directives
    using System.Windows.Forms;
    using DorleRaLibS.Graph;
    using Properties;
    #endregion

    public class HeatMapTabPage : TabPage {
        private HeatMapContainer _heatMapContainer;

        public HeatMapTabPage(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData) {
            Text = Resources.ViewerControl_HeatmapTabpage;
            _heatMapContainer = new HeatMapContainer(heatMapSettings, heatMapData) { Dock = DockStyle.Fill };
            Controls.Add(_heatMapContainer);
        }
    }
}
