/*
 * Builds a WinForms tool strip for a heat map viewer, and the set of buttons depends on
 * heatMapSettings.TopDown. Non-top-down strips get polarity, spectrum type, MS/MS, peak and
 * recalibration buttons, plus a DIA window button when DorleRaConstants.hasLibraryDia is set.
 * Top-down strips get feature and layer buttons instead. The file list, DIA and layer buttons
 * subscribe to the settings' PropertyChanged and rebuild their drop-downs when RawFilePaths or
 * SelectedFileIndex changes, marshalling each rebuild onto the parent's UI thread. A user's pick
 * comes back through the Selectionchanged event and is written into the shared settings object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DorleRaLib.Properties;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using Action = System.Action;
using Math = System.Math;

namespace DorleRaLib.Forms
{
    internal class HeatMapToolStrip : ToolStrip
    {
        /// <summary>
        /// Created with the strip; the constructor adds these instances to Items, so assigning a
        /// new button to a property afterwards leaves the old one on the strip.
        /// </summary>
        public PolarityButton polarityButton { get; set; } = new PolarityButton();
        public SpecTypeButton specTypeButton { get; set; } = new SpecTypeButton();
        public MsmsButton msMsButton { get; set; } = new MsmsButton();
        public OnlySelectedMsMsButton onlySelectedMsMsButton { get; set; } = new OnlySelectedMsMsButton();
        public MultiResolutionButton multiResolutionButton { get; set; } = new MultiResolutionButton();
        public ShowPeaksButton showPeaksButton { get; set; } = new ShowPeaksButton();
        public ColorPeaksButton colorPeaksButton { get; set; } = new ColorPeaksButton();
        public RecalTimesButton recalTimesButton { get; set; } = new RecalTimesButton();
        public RecalMassesButton recalMassesButton { get; set; } = new RecalMassesButton();
        public MapSizeButton mapSizeButton { get; set; } = new MapSizeButton();
        public LineWidthButton lineWidthButton { get; set; } = new LineWidthButton();


        /// <summary>
        /// Set only in top-down mode; stays null otherwise.
        /// </summary>
        private LayerButton _layerButton;

        /// <summary>
        /// Items appear in the order they are added: file list first, map size and line width last.
        /// In top-down mode the non-top-down buttons are still created by their property
        /// initialisers but are never added to Items.
        /// </summary>
        public HeatMapToolStrip(
            IHeatMapSettings heatMapSettings,
            IHeatMapData heatMapData
        )
        {
            fileListButton = new FileListButton(heatMapSettings);
            Items.Add(fileListButton);

            Items.Add(polarityButton);
            if (!heatMapSettings.TopDown) Items.Add(specTypeButton);
            if (!heatMapSettings.TopDown) Items.Add(msMsButton);
            if (!heatMapSettings.TopDown) Items.Add(onlySelectedMsMsButton);
            if (!heatMapSettings.TopDown) Items.Add(multiResolutionButton);
            if (!heatMapSettings.TopDown) Items.Add(showPeaksButton);
            if (!heatMapSettings.TopDown) Items.Add(colorPeaksButton);
            if (!heatMapSettings.TopDown) Items.Add(recalTimesButton);
            if (!heatMapSettings.TopDown) Items.Add(recalMassesButton);
            // The DIA button needs both a non-top-down map and hasLibraryDia; otherwise
            // _diaIndexButton stays null.
            if (!heatMapSettings.TopDown && DorleRaConstants.hasLibraryDia)
            {
                _diaIndexButton = new DiaIndexButton(heatMapSettings, heatMapData);
                Items.Add(_diaIndexButton);
            }

            // The features button is not kept in a field; only the layer button is stored.
            if (heatMapSettings.TopDown)
            {
                _layerButton = new LayerButton(heatMapSettings, heatMapData);
                Items.Add(new TopDownFeaturesButton(heatMapSettings));
                Items.Add(_layerButton);
            }

            Items.Add(mapSizeButton);
            Items.Add(lineWidthButton);
        }


        /// <summary>
        /// Assigned in the constructor before any other item is added, so it is always the first
        /// item on the strip.
        /// </summary>
        public FileListButton fileListButton { get; set; }
        /// <summary>
        /// Null unless the constructor created it for a non-top-down map with hasLibraryDia set.
        /// </summary>
        public DiaIndexButton _diaIndexButton { get; set; }

        /// <summary>
        /// Offers an "Ms1" entry plus one entry per DIA isolation window of the selected file and
        /// polarity, and turns the user's pick into VisibleData and DiaInd settings.
        /// </summary>
        public class DiaIndexButton : MqToolStripSplitButton
        {
            readonly IRawFileSettings _heatMapSettings;
            readonly IHeatMapData _heatMapData;

            public DiaIndexButton(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData)
            {
                Image = Resources.diaIcon;

                _heatMapSettings = heatMapSettings;
                _heatMapData = heatMapData;


                // Only RawFilePaths and SelectedFileIndex trigger a reload; changes to any other
                // property, including Positive, leave the list as it is.
                _heatMapSettings.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(heatMapSettings.RawFilePaths)) LoadDiaIndicesLayers();
                    if (args.PropertyName == nameof(heatMapSettings.SelectedFileIndex)) LoadDiaIndicesLayers();
                };

                
                // The value is cast to int, so it must be a boxed int. -1 matches the Tag of the
                // Ms1 item and hides the MST layer; any other value is a position in the
                // GetDiaIndices array. For example, picking the third window sets VisibleData.MST
                // and DiaInd = 2.
                Selectionchanged += (sender, i) =>
                {
                    
                    int x = (int)i;
                    if (x == -1)
                    {
                        heatMapSettings.VisibleData = VisibleData.None;
                    }
                    else
                    {
                        heatMapSettings.VisibleData = VisibleData.MST;
                        heatMapSettings.DiaInd = x;
                    }
                    
                    
                };
            }

            /// <summary>
            /// Asks the data whether the selected file and polarity hold DIA data. If not, the
            /// button is disabled and any items from an earlier file are left in place.
            /// </summary>
            private void LoadDiaIndicesLayers()
            {
                
                var lc = _heatMapData.CheckIfDia(_heatMapSettings.SelectedFileIndex, _heatMapSettings.Positive);
                
                if (!lc)
                {
                    Enabled = false;
                    return;
                }
                

                Enabled = true;

                // The list is rebuilt from scratch: the Ms1 entry first, then one entry per window
                // in array order.
                Action action = () =>
                {
                    DropDownItems.Clear();
                    // Each element is a pair of bounds shown with two decimals, so (400, 425.5)
                    // becomes "400.00-425.50". The Tag is the array index i, not the bounds.
                    var dia = _heatMapData.GetDiaIndices(_heatMapSettings.SelectedFileIndex, _heatMapSettings.Positive);

                    DropDownItems.Add(new ToolStripMenuItem()
                    {
                        Text = @"Ms1",
                        Tag = -1    
                        
                    });
                    
                    
                    for (int i = 0; i < dia.Length; i++)
                    {
                        var idx = dia[i];
                        var toolStripButton = new ToolStripMenuItem()
                        {
                            Text = $@"{idx.Item1:0.00}-{idx.Item2:0.00}",
                            Tag = i
                        };

                        DropDownItems.Add(toolStripButton);
                    }

                    if (DropDownItems.Count == 0) return;

                    (DropDownItems[0] as ToolStripMenuItem).Checked = true;
                    // Ms1 is always added first, so after every reload the first item is checked
                    // and selected and the view returns to MS1.
                    SelectedItem = DropDownItems[0];
                };


                // Invoke runs the rebuild synchronously on the thread that owns Parent. Parent
                // must be non-null, so the button must already sit on a strip when the settings
                // raise these events. Before the handle exists, the rebuild is deferred to
                // HandleCreated, and each such call adds its own handler.
                if (Parent.IsHandleCreated)
                {
                    Parent.Invoke(action);
                }
                else Parent.HandleCreated += (sender, e) => { Parent.Invoke(action); };
            }
        }

        /// <summary>
        /// Lists the layer names that GetLayerInfos returns for the selected file, and writes the
        /// chosen name to SelectedRawFileLayer.
        /// </summary>
        public class LayerButton : MqToolStripSplitButton
        {
            readonly IRawFileSettings _rawFileSettings;
            readonly IHeatMapData _heatMapData;

            public LayerButton(IRawFileSettings rawFileSettings, IHeatMapData heatMapData)
            {
                Image = Resources.LayersIcon;
                ToolTipText = Resources.ViewerControl_FillMapButtons_Layers_list;
                _heatMapData = heatMapData;
                _rawFileSettings = rawFileSettings;

                // The value is cast to string; each layer item uses its name as its Tag.
                Selectionchanged += (sender, i) =>
                {
                    if (_rawFileSettings == null) return;
                    _rawFileSettings.SelectedRawFileLayer = (string) i;
                };


                // Reloads on the same two property names as the DIA button; no other property
                // change refreshes the layers.
                _rawFileSettings.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(rawFileSettings.RawFilePaths)) LoadRawFileLayers();
                    if (args.PropertyName == nameof(rawFileSettings.SelectedFileIndex)) LoadRawFileLayers();
                };
            }

            /// <summary>
            /// Uses the same rebuild-on-UI-thread pattern as LoadDiaIndicesLayers, with the same
            /// requirement that Parent is set.
            /// </summary>
            private void LoadRawFileLayers()
            {
                Action action = () =>
                {
                    DropDownItems.Clear();
                    // Each name is used as both Text and Tag, so the selected value and the stored
                    // setting are the name itself.
                    var layerNames = _heatMapData.GetLayerInfos(_rawFileSettings.SelectedFileIndex);

                    foreach (var t in layerNames)
                    {
                        var toolStripButton = new ToolStripMenuItem()
                        {
                            Text = t,
                            Tag = t
                        };
                        DropDownItems.Add(toolStripButton);
                    }

                    // A file with no layers leaves the drop-down empty, with nothing checked or
                    // selected.
                    if (DropDownItems.Count == 0) return;

                    ((ToolStripMenuItem) DropDownItems[0]).Checked = true;
                    SelectedItem = DropDownItems[0];
                };


                if (Parent.IsHandleCreated)
                {
                    Parent.Invoke(action);
                }
                else Parent.HandleCreated += (sender, e) => { Parent.Invoke(action); };
            }

            /// <summary>
            /// Runs the base click handling first, then clears Text so the button shows no caption
            /// after a pick.
            /// </summary>
            internal override void OnDropDownItemClicked(object o,
                ToolStripItemClickedEventArgs toolStripItemClickedEventArgs)
            {
                base.OnDropDownItemClicked(o, toolStripItemClickedEventArgs);

                Text = string.Empty;
            }
        }

        /// <summary>
        /// A multi-check drop-down of top-down display toggles. Each item's Tag holds a closure
        /// that copies that item's Checked state into TdHeatmapSettings, and the selection handler
        /// runs that closure.
        /// </summary>
        public class TopDownFeaturesButton : MqToolStripSplitButton
        {
            readonly IRawFileSettings _rawFileSettings;
            readonly IHeatMapData _heatMapData;
            private ToolStripMenuItem _showFeaturesButton;
            private ToolStripMenuItem _showClustersButton;
            private IHeatMapSettings _heatmapSettings;

            public TopDownFeaturesButton(IHeatMapSettings heatMapSettings)
            {
                Image = Resources.TdFeaturesIcon;
                ToolTipText = Resources.ViewerControl_FillMapButtons_Layers_list;
                _heatmapSettings = heatMapSettings;

                MultiCheck = true;

                // The items are created before the Selectionchanged handler is attached, and
                // nothing is written to the settings at construction.
                LoadButtons();
                Selectionchanged += (sender, i) =>
                {
                    (i as ActionObject)?.Action();
                };
            }

            private void LoadButtons()
            {
                // Checked starts true, but ShowFeatures keeps the settings' own value until the
                // first click. The closure reads Checked when it runs, so it copies whatever state
                // the click left.
                _showFeaturesButton = new ToolStripMenuItem()
                {
                    Text = "Show Features",
                    Checked = true,
                    Tag = new ActionObject()
                    {
                        Action = () => _heatmapSettings.TdHeatmapSettings.ShowFeatures = _showFeaturesButton.Checked
                    }
                };
                DropDownItems.Add(_showFeaturesButton);
                
                // Works the same way as the features item, for ShowClusters.
                _showClustersButton = new ToolStripMenuItem()
                {
                    Text = "Show Clusters",
                    Checked = true,
                    Tag = new ActionObject()
                    {
                        Action = () => _heatmapSettings.TdHeatmapSettings.ShowClusters = _showClustersButton.Checked
                    }
                };
                DropDownItems.Add(_showClustersButton);
            }

            /// <summary>
            /// Clears the caption after each pick, like the other split buttons.
            /// </summary>
            internal override void OnDropDownItemClicked(object o,
                ToolStripItemClickedEventArgs toolStripItemClickedEventArgs)
            {
                base.OnDropDownItemClicked(o, toolStripItemClickedEventArgs);

                Text = string.Empty;
            }
            
            /// <summary>
            /// Serves only as a holder for the Action that the selection handler invokes; it is
            /// never added to a menu.
            /// </summary>
            private class ActionObject : ToolStripMenuItem
            {
                public Action Action;
            }
        }


        /// <summary>
        /// Lists the raw file names and keeps the checked item in step with SelectedFileIndex in
        /// both directions: a pick writes the index, and a change to the index moves the check
        /// mark.
        /// </summary>
        public class FileListButton : MqToolStripSplitButton
        {
            IRawFileSettings _rawFileSettings;

            public FileListButton(IRawFileSettings rawFileSettings)
            {
                Image = Resources.filesButton;
                ToolTipText = Resources.ViewerControl_FillMapButtons_File_list;

                // This handler is attached before _rawFileSettings is assigned below; the null
                // guard covers a selection raised in between.
                Selectionchanged += (sender, i) =>
                {
                    if (_rawFileSettings == null) return;
                    // Unboxes to int, so the selection value must be a boxed int or the cast
                    // throws.
                    _rawFileSettings.SelectedFileIndex = (int) i;
                };

                _rawFileSettings = rawFileSettings;


                _rawFileSettings.PropertyChanged += (sender, args) =>
                {
                    // A new path list rebuilds the whole table, while a new index only moves the
                    // check mark.
                    if (args.PropertyName == nameof(rawFileSettings.RawFilePaths)) LoadRawFileTable();
                    if (args.PropertyName == nameof(rawFileSettings.SelectedFileIndex)) SelectRawFile();
                };
            }

            internal override void OnDropDownItemClicked(object o,
                ToolStripItemClickedEventArgs toolStripItemClickedEventArgs)
            {
                base.OnDropDownItemClicked(o, toolStripItemClickedEventArgs);

                Text = string.Empty;
            }


            private void LoadRawFileTable()
            {
                Action action = () =>
                {
                    DropDownItems.Clear();

                    foreach (string rawFileName in _rawFileSettings.RawFileNames)
                    {
                        // Add(string) creates a ToolStripMenuItem with no Tag, which is why the
                        // casts below succeed.
                        DropDownItems.Add(rawFileName);
                    }

                    // With no files the drop-down stays empty and nothing is selected.
                    if (DropDownItems.Count == 0) return;

                    ((ToolStripMenuItem) DropDownItems[0]).Checked = true;
                    SelectedItem = DropDownItems[0];
                };


                if (Parent.IsHandleCreated)
                {
                    Parent.Invoke(action);
                }
                else Parent.HandleCreated += (sender, e) => { Parent.Invoke(action); };
            }


            /// <summary>
            /// Copies the index before building the action, so a deferred run uses the index from
            /// the time of the call. The index must be within 0..Count-1, or the indexer throws.
            /// </summary>
            public void SelectRawFile()
            {
                if (_rawFileSettings == null) return;

                int idx = _rawFileSettings.SelectedFileIndex;
                Action action = () =>
                {
                    // Unchecks every item, then checks only the chosen one. For example, with
                    // three files and index 2, the third item is left as the only checked item.
                    for (int i = 0; i < DropDownItems.Count; i++) ((ToolStripMenuItem) DropDownItems[i]).Checked = false;
                    ((ToolStripMenuItem) DropDownItems[idx]).Checked = true;
                    SelectedItem = DropDownItems[idx];
                };

                if (Parent.IsHandleCreated)
                {
                    Parent.Invoke(action);
                }
                else Parent.HandleCreated += (sender, e) => { Parent.Invoke(action); };
            }
        }

        /// <summary>
        /// Two fixed items: Positive, checked and selected by default, and Negative. The items
        /// carry no Tag, only Text and an image.
        /// </summary>
        public class PolarityButton : MqToolStripSplitButton
        {
            public PolarityButton()
            {
                Image = Resources.addButton;
                ToolTipText = Resources.ViewerControl_CreatePolarityButton_Polarity;

                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Checked = true,
                    Text = Resources.ViewerControl_CreatePolarityButton_Positive,
                    Image = Resources.addButton,
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreatePolarityButton_Negative,
                    Image = Resources.removeButton
                });
                SelectedItem = DropDownItems[0];
            }
        }

        /// <summary>
        /// Profile (index 0, the default) and Centroid, with no Tags, following the same pattern as
        /// the polarity button.
        /// </summary>
        public class SpecTypeButton : MqToolStripSplitButton
        {
            public SpecTypeButton()
            {
                Image = Resources.profileButton;
                ToolTipText = Resources.ViewerControl_CreateSpecTypeButton_Type_of_spectra;
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Checked = true,
                    Text = Resources.ViewerControl_CreateSpecTypeButton_Profile,
                    Image = Resources.profileButton
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateSpecTypeButton_Centroid,
                    Image = Resources.centroidButton
                });
                SelectedItem = DropDownItems[0];
            }
        }

        /// <summary>
        /// Starts hidden. Low res at index 0 is the default; High res is at index 1.
        /// </summary>
        public class MultiResolutionButton : MqToolStripSplitButton
        {
            public MultiResolutionButton()
            {
                Image = Resources.Letter_L_icon;
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Resolution;

                Visible = false;
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Checked = true,
                    Text = Resources.ViewerControl_CreateMultiResolutionButton_Low_res,
                    Image = Resources.Letter_L_icon
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateMultiResolutionButton_High_res,
                    Image = Resources.Letter_H_icon
                });
                SelectedItem = DropDownItems[0];
            }
        }

        /// <summary>
        /// Fixed 113×20 size. Each item's Tag is a ShowPeakMode, and "No peaks" (ShowPeakMode.None)
        /// is both the initial caption and the checked, selected item.
        /// </summary>
        public class ShowPeaksButton : MqToolStripSplitButton
        {
            public ShowPeaksButton()
            {
                Width = 113;
                Height = 20;
                Margin = new Padding(0, 1, 1, 1);
                Text = Resources.ViewerControl_CreateShowPeaksButton_No_peaks;
                ToolTipText = Resources.ViewerControl_CreateShowPeaksButton_Which_peaks_to_show;
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateShowPeaksButton_No_peaks,
                    Checked = true,
                    Tag = ShowPeakMode.None
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateShowPeaksButton_Multiplets,
                    Tag = ShowPeakMode.Multiplets
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateShowPeaksButton_Isotope_patterns,
                    Tag = ShowPeakMode.IsotopePatterns
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateShowPeaksButton_Charge_pairs,
                    Tag = ShowPeakMode.ChargePairs
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateShowPeaksButton_All,
                    Tag = ShowPeakMode.All
                });
                SelectedItem = DropDownItems[0];
            }
        }

        /// <summary>
        /// Each item's Tag is a PeakColorMode. The default is index 1, the isotope pattern, and the
        /// item marked Checked, the selected item and the initial Text all agree on it.
        /// </summary>
        public class ColorPeaksButton : MqToolStripSplitButton
        {
            public ColorPeaksButton()
            {
                Width = 113;
                Height = 20;
                Margin = new Padding(0, 1, 1, 1);
                ToolTipText = Resources.ViewerControl_CreateColorPeaksButton_Peaks_are_colored_by;
                Text = Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern;
                DropDownItems.Add(new ToolStripMenuItem()
                    {Text = Resources.ViewerControl_CreateColorPeaksButton_Multiplet, Tag = PeakColorMode.ByMultiplet});
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern,
                    Checked = true,
                    Tag = PeakColorMode.ByIsotopeCluster
                });
                DropDownItems.Add(new ToolStripMenuItem()
                    {Text = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge, Tag = PeakColorMode.Charge});
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Resources.ViewerControl_CreateColorPeaksButton_Charge_pair,
                    Tag = PeakColorMode.ByChargePair
                });
                DropDownItems.Add(new ToolStripMenuItem()
                    {Text = Resources.ViewerControl_CreateColorPeaksButton_Peak, Tag = PeakColorMode.ByPeak});
                DropDownItems.Add(new ToolStripMenuItem()
                    {Text = Resources.ViewerControl_CreateColorPeaksButton_Refined, Tag = PeakColorMode.Refined});
                // Index 1 is the isotope pattern item, the one created with Checked = true.
                SelectedItem = DropDownItems[1];
            }
        }

        /// <summary>
        /// A plain toggle: CheckOnClick flips Checked on each click.
        /// </summary>
        public class MsmsButton : MqToolStripButton
        {
            public MsmsButton()
            {
                Image = Resources.msmsButton_Image;
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS;
                CheckOnClick = true;
            }
        }

        /// <summary>
        /// Also a CheckOnClick toggle, with the same behaviour as the MS/MS button.
        /// </summary>
        public class OnlySelectedMsMsButton : MqToolStripButton
        {
            public OnlySelectedMsMsButton()
            {
                Image = Resources.showOnlySelectedMs2Button_Image;
                ToolTipText = Resources.ViewerControl_FillMapButtons_Show_only_selected_MS_MS;
                CheckOnClick = true;
            }
        }

        /// <summary>
        /// CheckOnClick toggle for recalibrated times.
        /// </summary>
        public class RecalTimesButton : MqToolStripButton
        {
            public RecalTimesButton()
            {
                CheckOnClick = true;
                Image = Resources.recalibratedTimesButton;
                ToolTipText = Resources.ViewerControl_FillMapButtons_Recalibrated_times;
            }
        }

        /// <summary>
        /// CheckOnClick toggle for recalibrated masses.
        /// </summary>
        public class RecalMassesButton : MqToolStripButton
        {
            public RecalMassesButton()
            {
                CheckOnClick = true;
                Image = Resources.recalibratedMassesButton;
                ToolTipText = Resources.ViewerControl_FillMapButtons_Recalibrated_masses;
            }
        }

        /// <summary>
        /// Starts with an empty caption and only shows text once SetSize is called.
        /// </summary>
        public class MapSizeButton : MqToolStripButton
        {
            public MapSizeButton()
            {
                Width = 90;
                Text = @"";
                BackColor = DorleRaUtil.unselectedColor;
            }

            /// <summary>
            /// Builds the caption from the localized size label and the two numbers; w = 800, h =
            /// 600 gives "&lt;label&gt;=[800,600]".
            /// </summary>
            public void SetSize(int w, int h)
            {
                Text = Resources.ViewerControl_SetSizeMs_Size + @"=[" + w + @"," + h + @"]";
            }
        }

        /// <summary>
        /// Offers widths 1 to 10, each item tagged with its int value. The caption starts at "1",
        /// taken from the first item's Tag, but no item is checked and SelectedItem is not set.
        /// </summary>
        public class LineWidthButton : MqToolStripSplitButton
        {
            public LineWidthButton()
            {
                Width = 90;
                BackColor = DorleRaUtil.unselectedColor;
                ToolTipText = Resources.ViewerControl_CreateLineWidthMultiButton_Line_width;
                for (int i = 1; i <= 10; i++) DropDownItems.Add(new ToolStripMenuItem() {Text = i.ToString(), Tag = i});
                Text = DropDownItems[0].Tag.ToString();
            }
        }
    }
}
