/*
 * Lists the proteoform clusters for the selected file on a tab page and pushes the selected ones
 * into the heatmap settings. When "SelectedFileIndex" or "SelectedRawFileLayer" changes, the
 * clusters are regenerated from the features file and stored in _allClusters. The same array is
 * handed to a ClusterTableModel, so table row i shows _allClusters[i]. The button's click handler
 * reads that array using the selected row indices, so it only works after the first property
 * change has filled it.
 */
using BaseLib.Forms.Table;
using BaseLibS.Table;
using DeconPluginLib;
using DorleRaLib;
using DorleRaLib.Forms;
using DorleRaLibS.Domains.TopDown.Basic;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DorleRaTDLib.Forms
{
    public class TdClustersTableTabPage : TabPage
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
            Text = "Display selected clusters"
        };

        /// <summary>
        /// Shared by the PropertyChanged handler, which replaces it, and the click handler, which
        /// reads it. It is null until the first relevant property change.
        /// </summary>
        private MetaCluster[] _allClusters;

        public TdClustersTableTabPage(ITopDownViewerSettings settings, TopDownViewerData data)
        {
            Text = "Proteoforms";
            _toolStrip.Items.Add(_toolStripButton);
            Controls.Add(_toolStrip);
            Controls.Add(_tableView);
            _tableView.BringToFront();

            _toolStripButton.Click += delegate
            {
                var selectedCluster = new List<MetaCluster>();
                // Selected row indices are used directly as positions in _allClusters, the same
                // array the model reads its rows from.
                foreach (int rowIndex in _tableView.GetSelectedRows())
                {
                     selectedCluster.Add(_allClusters[rowIndex]);
                }
                // With no rows selected this assigns an empty array rather than null.
                settings.TdHeatmapSettings.SelectedTdClusters = selectedCluster.ToArray();
            };

            settings.PropertyChanged += delegate (object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == "SelectedFileIndex" || args.PropertyName == "SelectedRawFileLayer")
                {
                    // The clusters are generated again from the features file on every change of
                    // either property, using the currently selected file index.
                    _allClusters = data.GenerateClustersFromFeaturesFile(settings.SelectedFileIndex);
                    _tableView.TableModel = new ClusterTableModel("Proteoforms", "", _allClusters);
                }
            };
        }


        /// <summary>
        /// A virtual table with one row per cluster. Rows are not stored; GetRowData builds each
        /// one on request from the cluster array.
        /// </summary>
        public class ClusterTableModel : VirtualDataTable
        {
            private readonly MetaCluster[] _clusters;

            /// <summary>
            /// The row count is fixed from clusters.Length when the model is built. The Description
            /// set below takes the place of the description passed to the base constructor.
            /// </summary>
            public ClusterTableModel(string name, string description, MetaCluster[] clusters) : base(name, description, clusters.Length)
            {
                Description = "The top-down clusters detected by deconvolution algorithm";
                _clusters = clusters;

                AddColumn("Id", 70, ColumnType.Numeric, "Index");
                AddColumn("Size", 70, ColumnType.Numeric, "Number of Features");
                AddColumn("Mass", 70, ColumnType.Integer, "Mean mass of features");
                AddColumn("Intensity", 70, ColumnType.Integer, "Summed intensities of features");
                AddColumn("Starttime", 70, ColumnType.Integer, "");
                AddColumn("End", 70, ColumnType.Integer, "");
            }

            public override object[] GetRowData(long row)
            {
                var cluster = _clusters[row];
                // Values must stay in the order of the AddColumn calls. The two parts of Size fill
                // the "Starttime" and "End" columns.
                return new object[] { cluster.Id, cluster.NumberOfFeatures, cluster.Mass, cluster.Intensity, cluster.Size.Item1, cluster.Size.Item2 };
            }
        }
    }
}
