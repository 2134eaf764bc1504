/*
 * Supplies the user-interface pieces for the shotgun peptide client: a configuration tab built
 * around the Andromeda search-engine settings, a result-table panel linked to a multi-sequence
 * view, an MS2 spectrum viewer, and a tools menu. The panel and viewer methods hand back delegates
 * bound to the controls they create, so later calls through those delegates act on those same
 * instances. GetToolsHeaders and GetToolsActions return parallel arrays that are matched by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using BaseLib.Forms;

using DorleRaLib.Sequence;
using DorleRaLib.Forms;
using DorleRaPLib.Forms;
using DorleRaPLib.AndromedaConf;
using DorleRaLib;
using UtilsWf;
using Utils;
using DorleRaLibS.Base;
using Point = System.Drawing.Point;

namespace DorleRaPLib
{
    public class ClientModel : IClientModel
    {

        /// <summary>
        /// Only the three ribbon groups of the config control are placed in the tab's command
        /// control; the config control itself is returned through confPanel.
        /// </summary>
        public TabPage CreateConfig(out Control confPanel, IDorleRaMainForm window)
        {
            AndromedaConfigControl configControl = new AndromedaConfigControl();
            TabPage configPage = new TabPage { Text = LocMq.Configuration, ToolTipText = "Configure here the Andromeda peptide search engine." };
            CommandTabControl tabControl = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            configPage.Controls.Add(tabControl);
            tabControl.Panels.Add(configControl.dataTypeRibbonGroup);
            tabControl.Panels.Add(configControl.tableActionsRibbonGroup);
            tabControl.Panels.Add(configControl.actionsRibbonGroup);
            confPanel = configControl;
            tabControl.Pack(2, 25, 1);
            return configPage;
        }

        public Type ViewerControlType { get; } = typeof(ViewerControlShotgun);

        public Icon GetIcon()
        {
            return Properties.Resources.Image22;
        }

        /// <summary>
        /// The table control and the multi-sequence control share one DorleRaMultiSequenceModel, so
        /// both work from the same model. Every out delegate is bound to the tableControl or
        /// multiSequenceControl built here.
        /// </summary>
        public Control CreateRightSideOld(ViewerControl viewerControl, out Action<string> loadCombinedFolder, out Action clearTables, out Action enable, out Control lowerPanel, out Action<string, int[]> selectMs2)
        {
            var tableControl = new TableControlShotgun(viewerControl.Settings);
            var multiSequenceControl = new UtilsWf.Msa.MultiSequenceControl();
            tableControl.MultiSequenceModel = new DorleRaMultiSequenceModel();
            multiSequenceControl.Model = tableControl.MultiSequenceModel;
            multiSequenceControl.AddButton(tableControl.MultiSequenceModel.GetTracksButton());
            lowerPanel = multiSequenceControl;
            tableControl.SequenceWindow = multiSequenceControl;
            tableControl.ViewerMainPanel = viewerControl;
            // The server session loads the combined folder first. Result tables are then set from
            // that folder, and modification buttons are added last.
            loadCombinedFolder = (combinedFolder) =>
            {
                viewerControl.ServerSession.LoadCombinedFolder(combinedFolder);
                tableControl.SetResultTables(combinedFolder, viewerControl.TableControlData);
                tableControl.AddModButtons();
            };
            clearTables = tableControl.ClearTables;
            enable = tableControl.Enable;
            selectMs2 = tableControl.SelectMs2;
            return tableControl;
        }


        /// <summary>
        /// The two out delegates call InvalidateData and ExportSpectrumImage on this viewer
        /// instance.
        /// </summary>
        public Control CreateMs2Viewer(ViewerControl viewerControl, out Action invalidateMs2Data, out Action<string, bool> exportSpectrumImage)
        {
            var viewer = new ShotgunMs2SpectrumViewer()
            {
                ViewerMainPanel = viewerControl,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            
            invalidateMs2Data = viewer.InvalidateData;
            exportSpectrumImage = viewer.ExportSpectrumImage;
            return viewer;
        }

        /// <summary>
        /// Entry i of this array labels entry i of GetToolsActions. Both methods test the same
        /// BuildType.publicVersion flag and put the kill item last, so they stay aligned. A public
        /// build gives 5 entries, any other build gives 9. Adding an item here needs a matching
        /// action in the same position.
        /// </summary>
        public string[] GetToolsHeaders()
        {
            var headers = new List<String> {"Six-frame translation", LocMq.AminoAcids, "UniProt sequence extraction", "Variation extraction"};
            if (!BuildType.publicVersion)
            {
                headers.Add("DorleRa Atlas");
                headers.Add("Positional isomers");
                headers.Add("UniProt info extraction");
                headers.Add("Elemental composition");
            }
            headers.Add("Kill sub-processes");
            return headers.ToArray();
        }

        /// <summary>
        /// Except for the last item, each action creates its form and shows it modally with
        /// ShowDialog.
        /// </summary>
        public Action[] GetToolsActions()
        {
            var actions = new List<Action>
            {
                () => { var dialog = new SixFrameTranslationForm(); dialog.ShowDialog(); },
                () => { var dialog = new AminoAcidsForm(); dialog.ShowDialog(); },
                () => { var dialog = new UniprotSequenceExtractionForm(); dialog.ShowDialog(); },
                () => { var dialog = new MutationExtractionForm(); dialog.ShowDialog(); }
            };
            if (!BuildType.publicVersion)
            {
                actions.Add(() => { var dialog = new DorleRaAtlasForm(); dialog.ShowDialog(); });
                actions.Add(() => { var dialog = new PositionalIsomersForm(); dialog.ShowDialog(); });
                actions.Add(() => { var dialog = new UniprotDorleRaAnnotationForm(); dialog.ShowDialog(); });
                actions.Add(() => { var dialog = new ElemCompositionForm(); dialog.ShowDialog(); });
            }
            // The kill action is built from the process names DorleRaTask and MsLibTask. It is
            // appended after the optional items so it lines up with "Kill sub-processes".
            actions.Add(MainFormData.GetKillProcessesAction(new[] { "DorleRaTask", "MsLibTask" }));
            return actions.ToArray();
        }
    }
}
