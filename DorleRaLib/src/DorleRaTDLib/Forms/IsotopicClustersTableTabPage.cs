/*
 * Shows a table of isotopic clusters on a tab page, with a toolbar button that copies the selected
 * clusters into the heatmap settings as the selected features. The table model is created only
 * when the settings report a change of "SelectedFileIndex" or "SelectedRawFileLayer". Before that
 * first change the view has no model, and clicking the button does nothing.
 */
using BaseLib.Forms.Table;
using BaseLibS.Table;
using DorleRaLib;
using DorleRaLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Table;
using System.Windows.Forms;

namespace DorleRaTDLib.Forms
{
    public class IsotopicClustersTableTabPage : TabPage
    {
        private readonly TableView _tableView = new TableView
        {
            ColumnHeaderHeight = 33,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };

        private readonly ToolStrip _toolStrip = new ToolStrip
        {
            Dock = DockStyle.Top
        };

        private readonly ToolStripButton _toolStripButton = new ToolStripButton
        {
            Width = 150,
            Height = 22,
            BackColor = DorleRaUtil.unselectedColor,
            CheckOnClick = false,
            Text = "Display selected isotopic clusters"
        };

        public IsotopicClustersTableTabPage(ITopDownViewerSettings settings, IIsotopicClusterTableData data)
        {
            Text = "Isotopic Clusters";
            _toolStrip.Items.Add(_toolStripButton);
            Controls.Add(_toolStrip);
            Controls.Add(_tableView);
            // The fill-docked table is brought to the front so that it is laid out after the
            // top-docked tool strip and takes only the space left below it, instead of being
            // partly covered by the strip.
            _tableView.BringToFront();

            _toolStripButton.Click += delegate
            {
                // The type check also covers the case where no model has been set yet, so an early
                // click changes nothing.
                if (_tableView.TableModel is IsotopicClusterTable table)
                    settings.TdHeatmapSettings.SelectedTdFeatures = table.GetIsotopicClusters(_tableView.GetSelectedRows());
            };

            settings.PropertyChanged += delegate (object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == "SelectedFileIndex" || args.PropertyName == "SelectedRawFileLayer")
                {
                    // A fresh model is built on each relevant change, and any current selection is
                    // dropped with the old model.
                    _tableView.TableModel = new IsotopicClusterTable("Features", "", data);
                }
            };
        }
    }
}
