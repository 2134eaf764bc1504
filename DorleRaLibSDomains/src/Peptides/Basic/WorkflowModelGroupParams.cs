/*
 * Builds the group settings form as a tree of labelled parameter controls and converts between
 * that tree and a GroupParams record in both directions. GetGroupParameters creates the controls
 * with their defaults. GetGroupParams walks the tree and reads each value. SetGroupParamsInGui
 * writes a stored group back into the tree. Readers and writers find each control by its exact
 * label, and most reach it through a parent choice such as "Type", "Instrument type" or
 * "Label-free quantification", whose current index picks the sub-parameter set. So writers select
 * the parent before its children, and readers pull control state into the value before indexing.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Neucode;
using MsLib.Instrument;
using MsLib.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Base;
using BaseLibS.Ms;
using MsLib.Data.Protein;
using BaseLibS.Util;
using MsLib.Search.Crosslink;
using System;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    /// <summary>
    /// The class holds no instance state. Its only field is the build flag below, and every other
    /// member works on the Parameters tree, the GroupParams record or the arrays passed in. The
    /// same methods can therefore serve any number of forms at once.
    /// </summary>
    public static class WorkflowModelGroupParams
    {
        /// <summary>
        /// Multi modifications are shown in the form only when this is not a public build. The
        /// value is fixed once, when the class is first used.
        /// </summary>
        private static readonly bool hasMultiModifications = !Utils.BuildType.publicVersion;

        /// <summary>
        /// Builds the whole group form, with one parameter group per section. Every reader and
        /// writer below finds its control by the exact label string used here. Renaming a label
        /// means changing every GetParam call that uses it.
        /// </summary>
        public static Parameters GetGroupParameters()
        {
            // The same modification list backs every modification chooser below. An index into one
            // list therefore means the same modification in all of them.
            var mods = Tables.GetNonlabelModifications();
            // This preselection is used twice: by the main "Variable modifications" chooser and by
            // the first-search variable-modification chooser. Both lists start out with the same
            // selection until a stored group overwrites either one.
            var selectedModIndices = WorkflowModelGlobalParams.GetSelectedVarMods(mods);
            // These indices are only the starting selection of the multi-modification chooser.
            // They come from the nine modification names listed in GetSelectedMultiMods, looked up
            // in the same mods list that backs the chooser.
            int[] selectedMultiModIndices = GetSelectedMultiMods(mods);
            // If "Carbamidomethyl (C)" is not in the table, fixed modifications may start with
            // nothing selected. That depends on what GetSelectIndices returns.
            var selectedMods = WorkflowModelGlobalParams.GetSelectIndices(mods, "Carbamidomethyl (C)");
            // The position of each entry is its normalization index. SetLfqNormType and
            // GetLfqNormType map None=0, Classic=1 and Cluster=2. Only "Cluster" (index 2) carries
            // the cluster size.
            string[] normType = DorleRaConstants.hasLfq20 ? new[] { "None", "Classic", "Cluster" } : new[] { "None", "Classic" };
            // Holds one sub-parameter set for each entry of normType, in the same order. Only the
            // third set has content. The list always has three entries, so without LFQ 2.0 the
            // last one is never reached.
            var subParamsNormType = new List<Parameters> { new Parameters(), new Parameters(), new Parameters(new IntParam("Cluster size", 80)) };
            // Index i of this list matches index i of the "Label-free quantification" values.
            // Entry 0 is "None" and has no sub-parameters.
            List<Parameters> subParamsLfqMode = new List<Parameters>();
            // Because this set is empty, choosing "None" shows no LFQ sub-controls. This is why
            // every LFQ reader checks for index 0 and returns its fixed default before looking for
            // a sub-parameter.
            subParamsLfqMode.Add(new Parameters());
            // Classic LFQ (index 1) is the only mode with "LFQ min. ratio count". This is why
            // GetLfqMinRatioCount reads it only when the mode is 1.
            subParamsLfqMode.Add(
                new Parameters(
                    new IntParam("LFQ min. ratio count", 2)
                    {
                        Help = "This is the minimum number of peptides that has to be available in pair-wise comparisons between two samples for a protein. If less peptides are available, the ratio between these two samples for a protein is not used for the determination of the LFQ intensities. This does not necessarily mean that the LFQ intensities for these two samples are not calculated, since they might be inferred from  other pair-wise sample comparisons."
                    },
                    new SingleChoiceWithSubParams("Normalization type", 1) { Values = normType, SubParams = subParamsNormType },
                    GetFastLfqParameter(),
                    GetRestrictFeatureParameter()));
            // The third mode ("LFQ 2.0", which maps to LfqMode.Lfq20) exists only when hasLfq20
            // is set. Its sub-parameters match classic LFQ except for the min. ratio count.
            if (DorleRaConstants.hasLfq20)
            {
                // Shares the same subParamsNormType list instance with the classic entry.
                subParamsLfqMode.Add(new Parameters(new SingleChoiceWithSubParams("Normalization type", 1) { Values = normType, SubParams = subParamsNormType }, GetFastLfqParameter(), GetRestrictFeatureParameter()));
            }
            // Every enzyme chooser is built from this one list, so the names stored by SetEnzymes
            // resolve against the same table.
            var enzymes = Tables.GetEnzymes();
            // The match is made against the lower-cased enzyme name. If no enzyme matches,
            // GetSelectedEnzyme falls back to index 0.
            var enzymeSelect = GetSelectedEnzyme(enzymes, "trypsin/p");

            // The "Type" group comes first. Most other readers call GetLcmsRunType, which depends
            // on this control.
            var runType = new Parameters(
                new Parameter[]
                {
                    new SingleChoiceWithSubParams("Type")
                    {
                        // Run type indices are positions in LcmsRunTypes. SetLcmsRunType and
                        // GetLcmsRunType index into LcmsRunTypes.allTypes, so these names must
                        // stay in the same order.
                        Values = LcmsRunTypes.GetNames(),
                        SubParams = LcmsRunTypes.GetParameters(),
                        Help = "The type of LC-MS run. Select 'Standard' for label free and MS1 labeled samples. For conventional isobaric labeling samples, select 'Reporter ion MS2', In case the isobaric labeling reporters should be read from MS3 spectra, please select 'Reporter ion MS3'.",
                        ParamNameWidth = 141,
                        TotalWidth = 735
                    }
                }, "Type");
            // The six digestion modes map to EnzymeMode by position: Specific=0, SemispecificFreeNterminus=1,
            // SemispecificFreeCterminus=2, Semispecific=3, Unspecific=4 and None=5. Only "Specific" (index 0)
            // gets "Max. missed cleavages". This is why GetMaxMissedCleavages returns 0 for every
            // other mode. Indices 4 and 5 have no enzyme chooser, so GetEnzymes returns an empty
            // array for them.
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new SingleChoiceWithSubParams("Digestion mode")
                    {
                        // This order must match SetEnzymeMode and GetEnzymeMode.
                        Values = new[] { "Specific", "Semi-specific free N-terminus", "Semi-specific free C-terminus",
                            "Semi-specific", "Unspecific", "No digestion" },
                        SubParams = new[] { CreateEnzymeParam(enzymes, enzymeSelect),
                                CreateEnzymeParamSemi(enzymes, enzymeSelect), CreateEnzymeParamSemi(enzymes, enzymeSelect),
                                CreateEnzymeParamSemi(enzymes, enzymeSelect), new Parameters(), new Parameters() },
                        Help = "'Unspecific' means that no cleavage rule is applied but instead all peptides up to a maximal length are considered.",
                        ParamNameWidth = 120,
                        TotalWidth = 731
                    }
                }, "Digestion", false);
            // The Modifications group. The choosers here store modifications as names joined by
            // ';' through StringValue, not as indices.
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new MultiChoiceParam("Variable modifications", selectedModIndices)
                    {
                        // Variable and fixed modifications share the same list, so the same
                        // modification can be chosen in both.
                        Values = mods,
                        Help = "Specify here only truly variable modifications. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels."
                    },
                    new MultiChoiceParam("Fixed modifications", selectedMods)
                    {
                        Values = mods,
                        Help = "Specify here the fixed modifications. They will always be attached to any occurence of the respective amino acid."
                    },
                    new IntParam("Max. number of modifications per peptide", 5)
                    {
                        Help = "The maximal number of variable modifications that are offered to each peptide during the Andromeda search."
                    },
                    new BoolWithSubParams("Use multi modification", false)
                    {
                        SubParamsTrue =
                                    new Parameters(
                                        new MultiChoiceParam("Multi modifications", selectedMultiModIndices)
                                        {
                                            Values = mods,
                                            Help = "This is a special type of variable modification that is not applied to peptides with exhaustive combinatorics. Each peptide can have only one of these modifications.",
                                            Visible = hasMultiModifications
                                        }),
                        Help = "This is a special type of variable modification that is not applied to peptides with exhaustive combinatorics. Each peptide can have only one of these modifications.",
                        ParamNameWidth = 120,
                        TotalWidth = 731,
                        Visible = hasMultiModifications
                    },
                    new BoolWithSubParams("Additional var mods for special proteins")
                    {
                        SubParamsTrue =
                                    new Parameters(
                                        new MultiChoiceParam("Additional variable modifications", new int[0])
                                        {
                                            Values = mods
                                        }, new MultiStringParam("Special proteins")),
                        ParamNameWidth = 165,
                        TotalWidth = 731,
                        Visible = !Utils.BuildType.publicVersion
                    }
                }, "Modifications", false);
            // Cross-link controls exist only in non-public builds. GetGroupParams and
            // SetGroupParamsInGui check the same flag before they touch them, because GetParam on
            // a label that was never added would fail.
            if (!Utils.BuildType.publicVersion)
            {
                // The "Linker" chooser is saved and restored by name (StringValue), so a linker
                // that is not in this table cannot be restored.
                var cLinkers = Tables.GetCrossLinkers();
                // The sixteen mode labels pair with the sixteen SubParams entries by position. For
                // example, position 10, "Peptides with mod | specific proteins", gets a
                // Modification chooser plus Fasta files, and case 10 in both GetCrossLinkerMode
                // and SetCrossLinkingMode reads or writes exactly those two controls. Each entry
                // calls the helper methods again, so no two entries hold the same control object.
                runType.AddParameterGroup(
                    new Parameter[]
                    {
                        new SingleChoiceParam("Cross linking type")
                        {
                            // Positions map to CrossLinkingType: None=0, NotCleavable=1,
                            // MS2cleavable=2 and MS3cleavable=3.
                            Values = new List<string>(new[] { "None", "Non-cleavable", "Cleavable MS2", "Cleavable MS3" }),
                            Visible = !Utils.BuildType.publicVersion,
                            Help =
                                "Select here if a cross linking search should be performed and, if yes, which type."
                        },
                        new SingleChoiceParam("Linker")
                        {
                            Values = cLinkers,
                            Visible = !Utils.BuildType.publicVersion,
                            Help = "Select the type of a cross linker of interest. Make sure that your cross linker is already configured."
                        },
                        new SingleChoiceWithSubParams("Mode")
                        {
                            Values = new[]
                            {
                                "All proteins | all proteins",
                                "All proteins | identified proteins",
                                "All proteins | peptides with mod",
                                "All proteins | specific proteins",
                                "All proteins | specific sites",
                                "Identified proteins | identified proteins",
                                "Identified proteins | peptides with mod",
                                "Identified proteins | specific proteins",
                                "Identified proteins | specific sites",
                                "Peptides with mod | peptides with mod",
                                "Peptides with mod | specific proteins",
                                "Peptides with mod | specific sites",
                                "Specific proteins | specific proteins",
                                "Specific proteins | specific sites",
                                "Specific sites | specific sites",
                                "Protein network"
                            },
                            SubParams =
                                new[]
                                {
                                    new Parameters(),
                                    new Parameters(),
                                    new Parameters(GetCrosslinkVarModParams()),
                                    new Parameters(GetCrosslinkSpecificProteinsParams()),
                                    new Parameters(GetCrosslinkSpecificSitesParams()),
                                    new Parameters(),
                                    new Parameters(GetCrosslinkVarModParams()),
                                    new Parameters(GetCrosslinkSpecificProteinsParams()),
                                    new Parameters(GetCrosslinkSpecificSitesParams()),
                                    new Parameters(GetCrosslinkVarModParams()),
                                    new Parameters(ArrayUtils.Concat(GetCrosslinkVarModParams(), GetCrosslinkSpecificProteinsParams())),
                                    new Parameters(ArrayUtils.Concat(GetCrosslinkVarModParams(), GetCrosslinkSpecificSitesParams())),
                                    new Parameters(GetCrosslinkSpecificProteinsParams()),
                                    new Parameters(ArrayUtils.Concat(GetCrosslinkSpecificProteinsParams(),
                                        GetCrosslinkSpecificSitesParams())),
                                    new Parameters(GetCrosslinkSpecificSitesParams()),
                                    new Parameters(GetCrosslinkProteinNetworkParams())
                                },
                            Visible = !Utils.BuildType.publicVersion,
                            Help = "Select the option on how to prepare the search space to identify cross linked peptides.",
                            ParamNameWidth = 173,
                            TotalWidth = 800
                        },
                        new IntParam("Min. length for a paired-peptide sequence", 6)
                        {
                            Visible = !Utils.BuildType.publicVersion,
                            Help = "Provide the minimum length for a paired peptide for the identification."
                        },
                        new BoolParam("Only intra protein")
                        {
                            Visible = !Utils.BuildType.publicVersion,
                            Help = "Select this option if you are interested for only intra-protein cross links."
                        },
                        new IntParam("Max. mono-peptide unsaturated links", 1)
                        {
                            Visible = !Utils.BuildType.publicVersion
                        },
                        new IntParam("Max. mono-peptide saturated links", 1)
                        {
                            Visible = !Utils.BuildType.publicVersion
                        },
                        new IntParam("Max. di-peptide unsaturated links", 2)
                        {
                            Visible = !Utils.BuildType.publicVersion
                        },
                        new IntParam("Max. di-peptide saturated links", 2)
                        {
                            Visible = !Utils.BuildType.publicVersion
                        },
                        new IntParam("Min. matches", 2)
                        {
                            Visible = !Utils.BuildType.publicVersion,
                            Help = "Provide the minimum number of matched fragment ions required from each peptide."
                        }
                    }, "Cross links", false);
            }
            // The mode index maps to LfqMode: None=0, Lfq=1 and Lfq20=2. The value list and
            // subParamsLfqMode must have the same length.
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new SingleChoiceWithSubParams("Label-free quantification")
                    {
                        // Without LFQ 2.0 only indices 0 and 1 can be chosen.
                        Values = new List<string>(DorleRaConstants.hasLfq20 ? new[] { "None", "LFQ", "LFQ 2.0" } : new[] { "None", "LFQ" }),
                        SubParams = subParamsLfqMode,
                        Help = "Apply the algorithm for label free protein quantification. The use of an experimental design so specify which LC-MS runs or groups of LC-MS runs correspond to the different samples is obligatory here. The output of the label free algorithm can be found in the proteinGroups table in the columns starting with 'LFQ Intensity'.",
                        ParamNameWidth = 173,
                        TotalWidth = 726
                    }
                }, "Label-free quantification", false);
            // Most detector, calibration and DIA settings are sub-parameters of the instrument
            // choice. The many Get* readers below all go through "Instrument type".
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new SingleChoiceWithSubParams("Instrument type")
                    {
                        // The instrument index is a position in MsInstruments.GetAllInstruments
                        // with the same publicVersion flag. GetInstrumentType must pass the same
                        // flag, or the same index would point to a different instrument.
                        Visible = true,
                        Values = MsInstruments.GetAllInstrumentsString(!Utils.BuildType.publicVersion),
                        SubParams = DorleRaUtils.CreateInstrumentSubParams(MsDataType.Generic),
                        Help = "Type of instrument the data was generated on. Some internal parameters, e.g. in peak detection are set to optimal values based on the machine type. Currently Thermo Fisher Orbitrap and FT like instruments are supported,as well as ToF instruments like Bruker Impact HD and AB Sciex TripleTOF 5600. Usually there is no need for the user to adjust the sub-parameters.",
                        ParamNameWidth = 220,
                        TotalWidth = 726
                    }
                }, "Instrument", false);
            // The First search group. Its choosers are separate copies, independent of the main
            // search choosers.
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new BoolWithSubParams("Separate variable modifications for first search")
                    {
                        // When unchecked, the first-search modification list is neither read nor
                        // written. GetFirstSearchVariableModifications then returns an empty
                        // array.
                        SubParamsTrue =
                                    new Parameters(
                                        new MultiChoiceParam("Variable modifications for first search", selectedModIndices)
                                        {
                                            Values = mods,
                                            Help = "Specify here only truly variable modifications to be used in the first search. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels."
                                        }),
                        Help = "In case that many variable modifications are selected for the main search which may slow it down, one can specify here if the first search should be done only with a subset of modifications.",
                        ParamNameWidth = 192,
                        TotalWidth = 731
                    },
                    new BoolWithSubParams("Separate enzyme for first search")
                    {
                        SubParamsTrue =
                                    new Parameters(
                                        new SingleChoiceWithSubParams("Digestion mode")
                                        {
                                            Values = new[] { "Specific", "Semi-specific free N-terminus", "Semi-specific free C-terminus",
                                "Semi-specific", "Unspecific" },
                                            SubParams = new[] { CreateEnzymeParam(enzymes, enzymeSelect),
                                CreateEnzymeParamSemi(enzymes, enzymeSelect), CreateEnzymeParamSemi(enzymes, enzymeSelect),
                                CreateEnzymeParamSemi(enzymes, enzymeSelect), new Parameters() },
                                            Help = "'Unspecific' means that no cleavage rule is applied but instead all peptides to a maximal lengths are considered.",
                                            ParamNameWidth = 75,
                                            TotalWidth = 590
                                        }),
                        Help = "Check in case a different enzyme definition should be used during the first search which is only used for mass recalibration. It is recommended to use this option in case you are searching with unspecific cleavage rule. In that case it is usually good enough to do the first search with an appropriate protease, e.g. trypsin.",
                        ParamNameWidth = 140,
                        TotalWidth = 731
                    }
                }, "First search", false);
            // The Misc. group. Its last argument is true, unlike the earlier groups.
            runType.AddParameterGroup(
                new Parameter[]
                {
                    new BoolParam("Re-quantify", false)
                    {
                        // The NaN defaults for the time and m/z limits are read into minTime and
                        // maxTime unchanged, so NaN means "not set".
                        Help = "Check the 'Re-quantify' box if a ratio should be calculated for those isotopic patterns which were not assembled into labeling pairs or triplets. The peak shapes of the identified isotope pattern will be translated to the location in the m/z retention time plane, where its missing partner(s) are expected and intensities will be integrated over these regions. This is particularly helpful for quantifying proteins with very high ratios."
                    },
                    new DoubleParam("Isobaric weight exponent", 0.75) { Help = "", Visible = true },
                    new SingleChoiceParam("Match type")
                    {
                        Values = new[] {
                            "Match from and to",
                            "Match from",
                            "Match to",
                            "No matching"
                        },
                        Visible = false
                    },
                    new DoubleParam("Min. time", Double.NaN)
                    {
                        Help = "Spectra with a smaller retention time will be discarded. In units of minutes.",
                        Visible = !Utils.BuildType.publicVersion
                    },
                    new DoubleParam("Max. time", Double.NaN)
                    {
                        Help = "Spectra with a larger retention time will be discarded. In units of minutes.",
                        Visible = !Utils.BuildType.publicVersion
                    },
                    new DoubleParam("Min. m/z", Double.NaN)
                    {
                        Help = "Portions of spectra with a smaller m/z will be discarded. In units of Da/e.",
                        Visible = !Utils.BuildType.publicVersion
                    },
                    new DoubleParam("Max. m/z", Double.NaN)
                    {
                        Help = "Portions of spectra with a larger m/z will be discarded. In units of Da/e.",
                        Visible = !Utils.BuildType.publicVersion
                    },
                    new BoolWithSubParams("Match from file")
                    {
                        SubParamsTrue =
                                    new Parameters(
                                        new FileParam("Library file"),
                                        new DoubleParam("Mass tolerance [ppm]", 20),
                                        new DoubleParam("Time tolerance [min]", 1),
                                        new DoubleParam("Time tolerance for label [min]", 2)
                                        ),
                        ParamNameWidth = 170,
                        TotalWidth = 731,
                        Visible = false

                    },
                    new BoolParam("Refine peaks", false)
                    {
                        Help = "",
                        Visible = !Utils.BuildType.publicVersion
                    },
                    new BoolParam("Integrate reporters over interval", true)
                    {
                        Help = "",
                        Visible = !Utils.BuildType.publicVersion
                    }
                }, "Misc.", true);

            // The form is returned with defaults only. SetGroupParamsInGui fills in stored values
            // later.
            return runType;
        }

        /// <summary>
        /// A fresh array on each call, so every crosslink mode entry gets its own "Modification"
        /// control rather than a shared one.
        /// </summary>
        private static Parameter[] GetCrosslinkVarModParams()
        {
            // Positions 2, 6, 9, 10 and 11 of the crosslink "Mode" list place this chooser in
            // their sub-parameters. The readers and writers find it there by the label
            // "Modification", whichever of those modes is chosen.
            return new Parameter[]
            {
                new SingleChoiceParam("Modification")
                {
                    // The selected index points into this list. GetCrossLinkerMode and
                    // SetCrossLinkingMode call the same function to turn the index back into a
                    // name.
                    Values = Tables.GetCleavedCrosslinkModifications()
                }
            };
        }

        /// <summary>
        /// A fresh "Fasta files" control for each mode entry that uses specific proteins.
        /// </summary>
        private static Parameter[] GetCrosslinkSpecificProteinsParams()
        {
            // Modes 3, 7, 10, 12 and 13 use this control. The table it holds becomes FastaFileInfo
            // objects through FastaFileInfo.AdaptFastaFiles when it is read, and the stored
            // objects become a table again through the other AdaptFastaFiles overload when it is
            // written.
            return new Parameter[]
            {
                new FastaFilesParam("Fasta files")
            };
        }

        /// <summary>
        /// A fresh "Sites" control for each mode entry that uses specific sites.
        /// </summary>
        private static Parameter[] GetCrosslinkSpecificSitesParams()
        {
            // Modes 4, 8, 11, 13 and 14 use this control. Its value is a plain string array that
            // goes through reading and writing without any conversion.
            return new Parameter[]
            {
                new MultiStringParam("Sites") { Help = "" }
            };
        }

        /// <summary>
        /// A fresh "Network files" control, used only by the "Protein network" mode.
        /// </summary>
        private static Parameter[] GetCrosslinkProteinNetworkParams()
        {
            // Only mode 15 reads it, into the networkFiles output of GetCrossLinkerMode. Only
            // SetCrossLinkingMode case 15 writes it back.
            return new Parameter[]
            {
                new MultiFileParam("Network files")
            };
        }

        /// <summary>
        /// A new instance for each LFQ mode entry, so classic mode and LFQ 2.0 each keep their own
        /// fast-LFQ settings.
        /// </summary>
        private static Parameter GetFastLfqParameter()
        {
            // On by default. When it is off, GetLfqMinNumberOfNeighbors and
            // GetLfqAverageNumberOfNeighbors return their defaults of 3 and 6.
            return new BoolWithSubParams("Fast LFQ", true)
            {
                Help = "If checked, the high-speed version of MaxLFQ is used as described in the paper. This is recommended when applying LFQ to a large number of samples (different names in the 'Experiment' column). If the number of samples is below 10 the original MaxLFQ normalization algorithm is used.",
                SubParamsTrue = new Parameters(
                    new IntParam("LFQ min. number of neighbors", 3)
                    {
                        Help = "This parameter is used in the fast LFQ mode to define the network to normalize the samples."
                    },
                    new IntParam("LFQ average number of neighbors", 6)
                    {
                        Help = "This parameter is used in the fast LFQ mode to define the network to normalize the samples."
                    }),
                TotalWidth = 550
            };
        }

        /// <summary>
        /// Off by default and hidden in public builds. When it is off, GetLfqMaxFeatures returns
        /// 100000, not the 1000 shown here.
        /// </summary>
        private static Parameter GetRestrictFeatureParameter()
        {
            // GetLfqMaxFeatures, GetLfqRestrictFeatures and SetLfqMaxFeatures look up the labels
            // "Restrict features" and "LFQ max. number of features" under whichever LFQ mode is
            // active. Classic LFQ and LFQ 2.0 each call this method, so each mode holds its own
            // pair of controls.
            return new BoolWithSubParams("Restrict features", false)
            {
                Help = "If checked, the number of features in each pairwise comparison will be restricted to the value given below.",
                Visible = !Utils.BuildType.publicVersion,
                SubParamsTrue = new Parameters(
                    new IntParam("LFQ max. number of features", 1000)
                    {
                        Help = "This parameter is used in the fast LFQ mode to define the maximal number of features used in each pairwise comparison.",
                        Visible = !Utils.BuildType.publicVersion
                    }
                    )
            };
        }

        /// <summary>
        /// The sub-parameters for specific digestion: an enzyme chooser preset to enzymeSelect,
        /// plus missed cleavages (default 2).
        /// </summary>
        private static Parameters CreateEnzymeParam(IList<string> enzymes, int enzymeSelect)
        {
            // Only position 0 of each digestion chooser uses this set. This is why
            // SetMaxMissedCleavages and GetMaxMissedCleavages look for "Max. missed cleavages"
            // only when that chooser's index is 0. The enzyme chooser starts with the single index
            // enzymeSelect selected, so exactly one enzyme is preselected.
            return new Parameters(
                new Parameter[] {
                    new MultiChoiceParam("Enzyme", new[] { enzymeSelect })
                    {
                        // Enzymes are stored and restored by name through StringValue.
                        Values = enzymes,
                        Help= "The enzymes used for generating the in silico peptides for the Andromeda search. If you want to define your own cleavage rules you can do that with the program AndromedaConfig.exe."
                    },
                    new IntParam("Max. missed cleavages", 2) {Help = "The number of missed cleavages that are maximally tolerated in the in-silico digestion of the protein sequences."}
                });
        }

        /// <summary>
        /// Semi-specific modes have an enzyme chooser but no missed-cleavages field.
        /// </summary>
        private static Parameters CreateEnzymeParamSemi(IList<string> enzymes, int enzymeSelect)
        {
            // Positions 1 to 3 of each digestion chooser use this set. Readers and writers reach
            // "Enzyme" the same way here as at position 0, so every index below 4 has an enzyme
            // chooser. This is the rule that GetEnzymes and GetEnzymesFirstSearch test with "Value
            // >= 4".
            return new Parameters(
                new MultiChoiceParam("Enzyme", new[] { enzymeSelect })
                {
                    // The same enzyme list and the same preset as CreateEnzymeParam.
                    Values = enzymes,
                    Help = "The enzymes used for generating the in silico peptides for the Andromeda search. If you want to define your own cleavage rules you can do that with the program AndromedaConfig.exe."
                });
        }

        /// <summary>
        /// Reads every control into a new GroupParams. Each reader first pulls the control state
        /// into Value (SetValueFromControl), so the result matches what is on screen.
        /// </summary>
        public static GroupParams GetGroupParams(Parameters parameters)
        {
            // Many fields come from the run type or instrument sub-parameters. Readers whose
            // section is not active return fixed defaults: 0, false, empty arrays, or the LFQ
            // defaults 3, 6, 80 and 100000.
            var groupParams = new GroupParams
            {
                multiplicity = GetMultiplicity(parameters),
                lcmsRunType = GetLcmsRunType(parameters),
                maxLabeledAa = GetMaxLabeledAas(parameters),
                neucodeMaxPpm = GetNeucodeMaxPpm(parameters),
                neucodeResolution = GetNeucodeResolution(parameters),
                neucodeResolutionInMda = GetNeucodeResolutionInMda(parameters),
                neucodeInSilicoLowRes = GetNeucodeInSilicoLowRes(parameters),
                maxNmods = parameters.GetParam<int>("Max. number of modifications per peptide").Value2,
                maxCharge = GetMaxCharge(parameters),
                enzymeMode = GetEnzymeMode(parameters),
                neucodeIntensityMode = GetNeucodeIntensityMode(parameters),
                enzymes = GetEnzymes(parameters),
                msInstrument = GetInstrumentType(parameters),
                useEnzymeFirstSearch =
                    parameters.GetParamWithSubParams<bool>("Separate enzyme for first search").Value2,
                enzymeModeFirstSearch = GetEnzymeModeFirstSearch(parameters),
                enzymesFirstSearch = GetEnzymesFirstSearch(parameters),
                maxMissedCleavages = GetMaxMissedCleavages(parameters),
                matchLibraryFromFile = parameters.GetParamWithSubParams<bool>("Match from file").Value2,
                libraryFile = GetLibraryFile(parameters),
                matchLibraryMassTolPpm = GetMatchLibraryMassTolPpm(parameters),
                matchLibraryTimeTolMin = GetMatchLibraryTimeTolMin(parameters),
                matchLabelTimeTolMin = GetMatchLabelTimeTolMin(parameters),
                fixedModifications = GetFixedModifications(parameters),
                variableModifications = GetVariableModifications(parameters),
                useMultiModification = GetUseMultiModification(parameters),
                multiModifications = GetMultiModifications(parameters),
                lfqMode = GetLfqMode(parameters),

                variableModificationsFirstSearch = GetFirstSearchVariableModifications(parameters),
                useVariableModificationsFirstSearch =
                    parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search").Value2,

                hasAdditionalVariableModifications =
                    parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins").Value2,
                additionalVariableModifications = GetAdditionalVariableModifications(parameters),
                additionalVariableModificationProteins =
                    GetAdditionalModificationsProteinList(parameters),

                doMassFiltering =
                    GetIndividualPeptideMassTolerances(parameters),
                firstSearchTol = GetFirstSearchTol(parameters),
                mainSearchTol = GetMainSearchTol(parameters),
                searchTolInPpm = GetSearchTolInPpm(parameters),
                isotopeMatchTol = GetIsotopeMatchTol(parameters),
                isotopeMatchTolInPpm = GetIsotopeMatchTolInPpm(parameters),
                cutPeaks = GetCutPeaks(parameters),
                gapScans = GetGapScans(parameters),
                reQuantify = parameters.GetParam<bool>("Re-quantify").Value2,
                peakRefinement = parameters.GetParam<bool>("Refine peaks").Value2,
                isobaricSumOverWindow = parameters.GetParam<bool>("Integrate reporters over interval").Value2,
                isobaricWeightExponent = parameters.GetParam<double>("Isobaric weight exponent").Value2,
                centroidMatchTol = GetCentroidMatchTol(parameters),
                centroidMatchTolInPpm = GetCentroidMatchTolInPpm(parameters),
                centroidHalfWidth = GetCentroidHalfWidth(parameters),
                centroidHalfWidthInPpm = GetCentroidHalfWidthInPpm(parameters),
                valleyFactor = GetValleyFactor(parameters),
                isotopeValleyFactor = GetIsotopeValleyFactor(parameters),
                isotopeTimeCorrelation = GetIsotopeTimeCorrelation(parameters),
                theorIsotopeCorrelation = GetTheorIsotopeCorrelation(parameters),
                recalibrationInPpm = GetRecalibrationInPpm(parameters),
                checkMassDeficit = GetCheckMassDeficit(parameters),
                advancedPeakSplitting = GetAdvancedPeakSplitting(parameters),
                minScoreForCalibration = GetMinScoreForCalibration(parameters),
                intensityThresholdMs1 = GetIntensityThresholdMs1(parameters),
                intensityThresholdMs2 = GetIntensityThresholdMs2(parameters),
                lfqMinEdgesPerNode = GetLfqMinNumberOfNeighbors(parameters),
                lfqNormType = GetLfqNormType(parameters),
                lfqNormClusterSize = GetLfqNormClusterSize(parameters),
                lfqAvEdgesPerNode = GetLfqAverageNumberOfNeighbors(parameters),
                lfqMaxFeatures = GetLfqMaxFeatures(parameters),
                lfqRestrictFeatures = GetLfqRestrictFeatures(parameters),
                fastLfq = GetFastLfq(parameters),
                lfqMinRatioCount = GetLfqMinRatioCount(parameters),
                minPeakLen = GetMinPeakLength(parameters),
                diaMinPeakLen = GetDiaMinPeakLength(parameters),
                intensityDependentCalibration = GetIntensityDependentCalibration(parameters),
                useMs1Centroids = GetuseMs1Centroids(parameters),
                useMs2Centroids = GetuseMs2Centroids(parameters),
                minTime = parameters.GetParam<double>("Min. time").Value2,
                maxTime = parameters.GetParam<double>("Max. time").Value2,

                intensityDetermination = GetIntensityDetermination(parameters),

                timsHalfWidth = GetImsHalfWidth(parameters),
                timsStep = GetImsStep(parameters),
                timsResolution = GetImsResolution(parameters),
                timsMinMsmsIntensity = GetImsMinMsmsIntensity(parameters),
                timsRemovePrecursor = GetImsRemovePrecursor(parameters),
                timsCollapseMsms = GetImsCollapseMsms(parameters),

                diaInitialPrecMassTolPpm = GetDiaInitialPrecMassTolPpm(parameters),
                diaInitialFragMassTolPpm = GetDiaInitialFragMassTolPpm(parameters),
                diaCorrThresholdFeatureClustering = GetDiaCorrThresholdFeatureClustering(parameters),
                diaPrecTolPpmFeatureClustering = GetDiaPrecTolPpmFeatureClustering(parameters),
                diaFragTolPpmFeatureClustering = GetDiaFragTolPpmFeatureClustering(parameters),
                diaScoreN = GetDiaScoreN(parameters),
                diaMinScore = GetDiaMinScore(parameters),
                diaXgBoostSubSample =
                    GetDiaXgBoostSubSample(parameters),
                diaXgBoostBaseScore = GetDiaXgBoostBaseScore(parameters),
                diaQuantMethod = GetDiaQuantMethod(parameters),
                diaFeatureQuantMethod = GetDiaFeatureQuantMethod(parameters),
                diaTopNForQuant = GetDiaTopNFragmentsForQuant(parameters),
                diaMinMsmsIntensityForQuant = GetDiaMinMsmsIntensityForQuant(parameters),
                diaTopMsmsIntensityQuantileForQuant = GetDiaTopMsmsIntensityQuantileForQuant(parameters),
                diaPrecursorFilterType = GetDiaPrecursorFilterType(parameters),
                diaXgBoostLearningObjective = GetDiaXgBoostLearningObjective(parameters),
                diaMinFragmentOverlapScore = GetDiaMinOverlap(parameters),
                diaMinPrecursorScore = GetDiaMinPrecursorScore(parameters),
                diaMinProfileCorrelation = GetDiaMinProfileCorrelation(parameters),
                diaXgBoostMinChildWeight = GetDiaXgBoostMinChildWeight(parameters),
                diaXgBoostEstimators = GetDiaXgBoostEstimators(parameters),
                diaXgBoostGamma = GetDiaXgBoostGamma(parameters),
                diaXgBoostMaxDeltaStep = GetDiaXgBoostMaxDeltaStep(parameters),
                diaXgBoostMaximumTreeDepth = GetDiaXgBoostMaximumTreeDepth(parameters),
                diaGlobalMl = GetDiaGlobalMl(parameters),
                diaAdaptiveMassAccuracy = GetDiaAdaptiveMassAccuracy(parameters),
                diaMassWindowFactor = GetDiaMassWindowFactor(parameters),
                centroidPosition = GetCentroidPosition(parameters),
                diaRtPrediction = GetDiaRtPrediction(parameters),
                diaRtPredictionSecondRound = GetDiaRtPredictionSecondRound(parameters),
                diaNoMl = GetDiaNoMl(parameters),
                diaPermuteRt = GetDiaPermuteRt(parameters),
                diaPermuteCcs = GetDiaPermuteCcs(parameters),
                diaBackgroundSubtraction = GetDiaBackgroundSubtraction(parameters),
                diaBackgroundSubtractionQuantile = GetDiaBackgroundSubtractionQuantile(parameters),
                diaBackgroundSubtractionFactor = GetDiaBackgroundSubtractionFactor(parameters),
                diaLfqWeightedMedian = GetDiaLfqWeightedMedian(parameters)
            };

            // Fills the DIA library fields through out parameters. Only one of the two path sets
            // is non-empty: DorleRa-library file lists when the library type is 0, otherwise the
            // external library paths.
            groupParams.diaLibraryPaths = GetDiaLibraryPath(parameters, out groupParams.diaLibraryType, out groupParams.diaPeptidePaths,
                out groupParams.diaEvidencePaths, out groupParams.diaMsmsPaths);

            // The cross-link fields are read only where the controls were created, so in public
            // builds they keep their GroupParams defaults.
            if (!Utils.BuildType.publicVersion)
            {
                // Maps the selected index 0 to 3 to a CrossLinkingType in list order. Any other
                // index throws inside GetCrossLinkingType.
                groupParams.crossLinkingType = GetCrossLinkingType(parameters);
                // Stored as the linker's name text rather than its index. A linker table in a
                // different order still restores the same linker by name.
                groupParams.crossLinker = GetCrossLinker(parameters);
                // These seven values are read straight from their controls by label, with no
                // parent choice in between, because the cross-link group is a flat list of
                // controls. The same labels are written back at the end of SetGroupParamsInGui.
                groupParams.minMatchXl = parameters.GetParam<int>("Min. matches").Value2;
                groupParams.minPairedPepLenXl = parameters.GetParam<int>("Min. length for a paired-peptide sequence").Value2;
                groupParams.crosslinkOnlyIntraProtein = parameters.GetParam<bool>("Only intra protein").Value2;
                groupParams.crosslinkMaxMonoUnsaturated = parameters.GetParam<int>("Max. mono-peptide unsaturated links").Value2;
                groupParams.crosslinkMaxMonoSaturated = parameters.GetParam<int>("Max. mono-peptide saturated links").Value2;
                groupParams.crosslinkMaxDiUnsaturated = parameters.GetParam<int>("Max. di-peptide unsaturated links").Value2;
                groupParams.crosslinkMaxDiSaturated = parameters.GetParam<int>("Max. di-peptide saturated links").Value2;
                // Returns the mode and fills only the list that the chosen mode uses. The others
                // keep empty arrays, and crosslinkFastaFiles stays null.
                groupParams.CrosslinkMode = GetCrossLinkerMode(parameters, out groupParams.crosslinkModifications, out groupParams.crosslinkFastaFiles, out groupParams.crosslinkSites, out groupParams.crosslinkNetworkFiles);
            }
            // For runs without reporter ions this still sets every out value, to NaN, false or a
            // default enum, so the fields are never left uninitialised.
            groupParams.isobaricLabels = GetIsobaricLabelModifications(parameters,
                out groupParams.reporterMassTolerance,
                out groupParams.filterPif,
                out groupParams.reporterPif,
                out groupParams.reporterFraction,
                out groupParams.reporterBasePeakRatio,
                out groupParams.timsIsobaricLabels,
                out groupParams.complementaryReporterType,
                out groupParams.reporterNormalization
                );
            // Empty unless the run type is neuCode.
            groupParams.neucodeLabels = GetNeucodeLabelModifications(parameters);
            // Match type is hidden but still read. Its index maps through GetMatchType, whose
            // order is the reverse of ToIndex.
            groupParams.SetMatchType(GetMatchType(parameters.GetParam<int>("Match type").Value));

            // multiplicity is at least 1, because GetMultiplicity returns 1 or (index + 1). Each
            // row holds the labels of one channel. For example, multiplicity 3 gives labels[0..2].
            var labels = new string[groupParams.multiplicity][];
            // GetLabels reads the run type, multiplicity and label controls again on every pass,
            // so the loop does one full walk of those controls per channel. For run types without
            // a multiplicity control, the count is 1 and the single row is an empty array.
            for (int i = 0; i < groupParams.multiplicity; i++)
            {
                // Row i is what the label control returns for channel i. For example, with
                // multiplicity 2 the loop asks for channel 0 and then channel 1.
                labels[i] = GetLabels(i, parameters);
            }
            // The table is stored through SetLabels, not through an initialiser.
            // SetGroupParamsInGui later reads it back with GetLabels and hands the whole table to
            // the form's label control in one call.
            groupParams.SetLabels(labels);
            return groupParams;
        }

        /// <summary>
        /// The same publicVersion flag as the form's value list. Otherwise the chosen index would
        /// point to a different instrument.
        /// </summary>
        private static MsInstrument GetInstrumentType(Parameters parameters)
        {
            // The index comes from Value2 of the instrument chooser. An index outside the
            // instrument list makes the indexer throw, so the chooser's value list and this list
            // must come from the same call with the same flag.
            return MsInstruments.GetAllInstruments(!Utils.BuildType.publicVersion)[((SingleChoiceWithSubParams)parameters.GetParamWithSubParams<int>("Instrument type")).Value2];
        }

        /// <summary>
        /// Reads the current control selection before indexing allTypes, so the result reflects the
        /// UI.
        /// </summary>
        private static LcmsRunType GetLcmsRunType(Parameters parameters)
        {
            // "Type" is the root run-type chooser created first in GetGroupParameters. Its
            // sub-parameters hold the multiplicity, neuCode, TIMS, reporter and library controls
            // that many other readers reach.
            var runtypeP = parameters.GetParamWithSubParams<int>("Type");
            runtypeP.SetValueFromControl();
            // allTypes is an array. Index -1, which SetLcmsRunType writes for a run type that is
            // not in it, therefore throws IndexOutOfRangeException here.
            return LcmsRunTypes.allTypes[runtypeP.Value];
        }

        /// <summary>
        /// The reverse of GetIntensityDetermination(Parameters). The indices must stay equal in
        /// both places.
        /// </summary>
        private static int GetIntensityDetermination(IntensityDetermination intensityDetermination)
        {
            // Positions follow the four "Intensity determination" entries: Sum 0, Unused 1,
            // Maximum 2 and MaximumNonCentroided 3. Any other enum value throws instead of writing
            // an index the reader could not map back.
            switch (intensityDetermination)
            {
                case IntensityDetermination.Sum:
                    return 0;
                case IntensityDetermination.Unused:
                    return 1;
                case IntensityDetermination.Maximum:
                    return 2;
                case IntensityDetermination.MaximumNonCentroided:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The reverse of GetMatchType(int). Keep both mappings in step with the order of the
        /// "Match type" values.
        /// </summary>
        private static int ToIndex(MatchType mt)
        {
            // The order is Match from and to 0, Match from 1, Match to 2 and No matching 3, the
            // same as the hidden "Match type" value list. This keeps the hidden control consistent
            // across a save and reload.
            switch (mt)
            {
                case MatchType.MatchFromAndTo:
                    return 0;
                case MatchType.MatchFrom:
                    return 1;
                case MatchType.MatchTo:
                    return 2;
                case MatchType.NoMatching:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Loads stored group groupIndex into the form. An index past the end is ignored silently.
        /// A null groups array throws.
        /// </summary>
        public static void SetGroupParamsInGui(int groupIndex, Parameters parameters, DorleRaParams mqpar)
        {
            // This check runs before any control is touched, so a failure leaves the form exactly
            // as it was.
            if (mqpar.groups == null)
            {
                throw new Exception("Could not set Parameter Groups properly.");
            }
            // Only the upper bound is checked. A negative groupIndex reaches the array access
            // below and throws there.
            if (groupIndex >= mqpar.groups.Length) return;
            var groupParams = mqpar.groups[groupIndex];

            // The run type is set first. SetDiaParameters, the TIMS setters and the later
            // GetLcmsRunType calls read it back from the control.
            SetLcmsRunType(groupParams.lcmsRunType, parameters);
            // Only plain MS1 run types have the "Multiplicity" sub-parameter. The same five-way
            // test appears in GetMultiplicity and GetLabels.
            if (!groupParams.lcmsRunType.IsReporterQuant &&
                !groupParams.lcmsRunType.Equals(LcmsRunTypes.quantificationOnlyNoCalib) &&
                !groupParams.lcmsRunType.IsTims &&
                !groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode) &&
                !groupParams.lcmsRunType.IsDia)
            {
                // Multiplicity must be set before the labels, because the label table lives under
                // the multiplicity control.
                SetMultiplicity(groupParams.multiplicity, groupParams.maxLabeledAa, parameters);
                // GetLabels on the record returns the jagged table that GetGroupParams built, with
                // one row per channel. It is written after the multiplicity, because the label
                // control sits under the chosen multiplicity entry.
                SetLabels(groupParams.GetLabels(), parameters);
            }
            // NeuCode has its own sub-parameters directly under the run type.
            if (groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
            {
                // The neuCode branch writes six values straight into the run type's
                // sub-parameters. These labels exist only under the neuCode entry, so this branch
                // must not run for any other run type.
                SetMaxLabeledAas(groupParams.maxLabeledAa, parameters);
                SetNeucodeMaxPpm(groupParams.neucodeMaxPpm, parameters);
                SetNeucodeResolution(groupParams.neucodeResolution, parameters);
                SetNeucodeResolutionInMda(groupParams.neucodeResolutionInMda, parameters);
                SetNeucodeInSilicoLowRes(groupParams.neucodeInSilicoLowRes, parameters);
                SetNeucodeIntensityMode(groupParams.neucodeIntensityMode, parameters);
            }
            // The three modification setters work by name. Each list is joined with ';' and passed
            // to StringValue, so what ends up selected depends on the stored names matching
            // entries of the current modification table.
            SetFixedModifications(groupParams.fixedModifications, parameters);
            SetVariableModifications(groupParams.variableModifications, parameters);
            // The multi-modification list is written only when the stored flag is on. When the
            // flag is off, the stored list is ignored and the chooser keeps its previous
            // selection.
            SetMultiModifications(groupParams.useMultiModification, groupParams.multiModifications, parameters);
            // The mode is set, and its control updated, before the LFQ sub-values. The sub-values
            // read the mode's sub-parameter set.
            SetLfqMode(groupParams.lfqMode, parameters);
            // With LFQ off, the set at index 0 of "Label-free quantification" is empty. None of
            // the LFQ setters below could find their controls there, so they are all skipped.
            if (groupParams.lfqMode != LfqMode.None)
            {
                // Fast LFQ is set first, because the neighbour setters below write only when it
                // is on.
                SetFastLfq(groupParams.fastLfq, parameters);
                // Writes nothing if Fast LFQ has just been set off. In that case the stored
                // neighbour count is dropped, and a later read reports the default 6.
                SetLfqAverageNumberOfNeighbors(groupParams.lfqAvEdgesPerNode, parameters);
                // Sets the "Restrict features" box, and sets the feature limit under it only when
                // the box is on.
                SetLfqMaxFeatures(groupParams.lfqRestrictFeatures, groupParams.lfqMaxFeatures, parameters);
                // Uses the same guard as the average count: the value is written only while Fast
                // LFQ is on. Otherwise GetLfqMinNumberOfNeighbors later reports 3.
                SetLfqMinNumberOfNeighbors(groupParams.lfqMinEdgesPerNode, parameters);
                // Norm type must come before cluster size. SetLfqNormClusterSize writes only when
                // the norm type control already holds 2.
                SetLfqNormType(groupParams.lfqNormType, parameters);
                // With Classic or None stored, the cluster size is skipped, because those
                // norm-type entries have no such control. GetGroupParams will then report 80 for
                // it.
                SetLfqNormClusterSize(groupParams.lfqNormClusterSize, parameters);
                // Only classic mode has the min. ratio count control.
                if (groupParams.lfqMode == LfqMode.Lfq)
                {
                    // In LFQ 2.0 mode, the chosen sub-parameter set has no "LFQ min. ratio count",
                    // so the lookup inside this setter would not find the control outside classic
                    // mode.
                    SetLfqMinRatioCount(groupParams.lfqMinRatioCount, parameters);
                }
            }
            // Writes the label table, the mass tolerance and the normalization under the run type.
            // The MS2-only fields are handled inside SetIsobaricLabelModifications by its own
            // run-type check.
            if (groupParams.lcmsRunType.IsReporterQuant)
            {
                SetIsobaricLabelModifications(groupParams.lcmsRunType, groupParams.isobaricLabels,
                    groupParams.reporterMassTolerance,
                    groupParams.filterPif,
                    groupParams.reporterPif,
                    groupParams.reporterFraction,
                    groupParams.reporterBasePeakRatio,
                    groupParams.reporterNormalization,
                    parameters,
                    groupParams.complementaryReporterType);
            }

            if (groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
            {
                // Written after the run type has been set, so "Labels" is looked up in the neuCode
                // sub-parameters. The stored names are joined with ';' like the modification
                // lists.
                SetNeucodeLabelModifications(groupParams.neucodeLabels, parameters);
            }
            // Each check box is set before its list setter, because the list setters write only
            // when the box is on.
            parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search").Value =
                groupParams.useVariableModificationsFirstSearch;
            // This writes only if the check box set just above is on. With the box off, the stored
            // first-search list is dropped.
            SetFirstSearchVariableModifications(groupParams.variableModificationsFirstSearch, parameters);
            parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins").Value = groupParams.hasAdditionalVariableModifications;
            SetAdditionalVariableModifications(groupParams.additionalVariableModifications, parameters);
            // The protein list is also written only while the box is on. An empty stored list
            // leaves the control's current proteins as they were instead of clearing them.
            SetAdditionalModificationsProteinList(groupParams.additionalVariableModificationProteins, parameters);
            // This is a flat control in the Modifications group, so no parent choice has to be
            // selected first.
            parameters.GetParam<int>("Max. number of modifications per peptide").Value = groupParams.maxNmods;
            // The enzyme list under mode 4 (Unspecific) or 5 (None) has no chooser, so it is
            // not written for those modes.
            SetEnzymeMode(groupParams.enzymeMode, parameters);
            if (groupParams.enzymeMode != EnzymeMode.Unspecific && groupParams.enzymeMode != EnzymeMode.None)
            {
                // SetEnzymes reaches "Enzyme" through the digestion mode just selected, so the
                // names land in the chooser of that mode. Selection by name then depends on the
                // stored names matching the enzyme table.
                SetEnzymes(groupParams.enzymes, parameters);
            }

            // Set before the mode and enzymes below, because they live under this check box.
            parameters.GetParamWithSubParams<bool>("Separate enzyme for first search").Value =
                groupParams.useEnzymeFirstSearch;
            // With the box off, the stored first-search mode and enzymes are not written. This
            // matches GetEnzymeModeFirstSearch, which reports Specific and GetEnzymesFirstSearch,
            // which reports no enzymes in that case.
            if (groupParams.useEnzymeFirstSearch)
            {
                SetEnzymeModeFirstSearch(groupParams.enzymeModeFirstSearch, parameters);
                // This test does not exclude None. The first-search digestion chooser has
                // only five modes (0 to 4).
                if (groupParams.enzymeModeFirstSearch != EnzymeMode.Unspecific)
                {
                    // Reaches "Enzyme" under the first-search digestion mode that was just set.
                    // The names are joined with ';' as in the main enzyme setter.
                    SetEnzymesFirstSearch(groupParams.enzymesFirstSearch, parameters);
                }
            }
            // The instrument is selected, and its control updated, before its sub-parameters are
            // written. Otherwise the values would go into the previous instrument's set.
            SetMsInstrument(groupParams.msInstrument, parameters);
            // Writes the instrument-level tolerances, peak, calibration and DIA values in one
            // pass. SetInstrumentSpecificParameters holds the unit encoding, where true becomes
            // index 0.
            SetInstrumentSpecificParameters(groupParams, parameters);
            // Set first, because each library setter below writes only when this box is on.
            parameters.GetParamWithSubParams<bool>("Match from file").Value = groupParams.matchLibraryFromFile;
            // The four library setters each write only while "Match from file" is on. None of them
            // depends on another, so their order among themselves does not matter.
            SetMatchLibraryTimeTolMin(groupParams.matchLibraryTimeTolMin, parameters);

            // Reads the run type back from the "Type" control to decide whether a library section
            // exists. It depends on SetLcmsRunType having run at the start of this method.
            SetDiaParameters(groupParams, parameters);
            SetMatchLabelTimeTolMin(groupParams.matchLabelTimeTolMin, parameters);
            SetMatchLibraryMassTolPpm(groupParams.matchLibraryMassTolPpm, parameters);
            SetMatchLibraryFile(groupParams.libraryFile, parameters);
            // Reads the digestion index that SetEnzymeMode set earlier, so missed cleavages are
            // written only when the stored mode is Specific.
            SetMaxMissedCleavages(groupParams.maxMissedCleavages, parameters);
            // NaN round-trips here as "not set".
            parameters.GetParam<double>("Min. time").Value = groupParams.minTime;
            parameters.GetParam<double>("Max. time").Value = groupParams.maxTime;
            // Plain controls in the Misc. group, written directly by label with no parent choice.
            parameters.GetParam<bool>("Re-quantify").Value = groupParams.reQuantify;
            parameters.GetParam<bool>("Refine peaks").Value = groupParams.peakRefinement;
            parameters.GetParam<bool>("Integrate reporters over interval").Value = groupParams.isobaricSumOverWindow;
            parameters.GetParam<double>("Isobaric weight exponent").Value = groupParams.isobaricWeightExponent;

            // The hidden Match type control is restored through ToIndex.
            parameters.GetParam<int>("Match type").Value = ToIndex(groupParams.GetMatchType());

            // Each TIMS setter returns at once unless the run type in the control is a TIMS type
            // (features) or exactly timsDda (MS/MS). Calling both is therefore harmless for other
            // run types.
            SetTimsSubparamsFeatures(groupParams, parameters);
            SetTimsSubparamsMsms(groupParams, parameters);

            // Mirrors the build check in GetGroupParameters, because these controls do not exist
            // in public builds.
            if (!Utils.BuildType.publicVersion)
            {
                //cross linking related parameters
                SetCrossLinkingType(groupParams.crossLinkingType, parameters);
                // The linker is restored by name. An unknown name depends on how StringValue
                // handles it.
                parameters.GetParam<int>("Linker").StringValue = groupParams.crossLinker;
                // Selects the crosslink mode and fills only that mode's own sub-parameters. Lists
                // that belong to other modes are ignored.
                SetCrossLinkingMode(groupParams.CrosslinkMode, groupParams.crosslinkModifications,
                    groupParams.crosslinkFastaFiles, groupParams.crosslinkSites, groupParams.crosslinkNetworkFiles,
                    parameters);
                parameters.GetParam<int>("Min. length for a paired-peptide sequence").Value = groupParams.minPairedPepLenXl;
                parameters.GetParam<int>("Max. mono-peptide unsaturated links").Value = groupParams.crosslinkMaxMonoUnsaturated;
                parameters.GetParam<bool>("Only intra protein").Value = groupParams.crosslinkOnlyIntraProtein;
                parameters.GetParam<int>("Max. mono-peptide unsaturated links").Value = groupParams.crosslinkMaxMonoUnsaturated;
                parameters.GetParam<int>("Max. mono-peptide saturated links").Value = groupParams.crosslinkMaxMonoSaturated;
                parameters.GetParam<int>("Max. di-peptide unsaturated links").Value = groupParams.crosslinkMaxDiUnsaturated;
                parameters.GetParam<int>("Max. di-peptide saturated links").Value = groupParams.crosslinkMaxDiSaturated;
                parameters.GetParam<int>("Min. matches").Value = groupParams.minMatchXl;
            }

            //update the UI for any sub-parameters that were set.
            parameters.UpdateControlsFromValue();
        }

        /// <summary>
        /// Writes the library settings only for run types that use a library. Library type 0 takes
        /// the three DorleRa file lists, and any other type takes the external library paths.
        /// </summary>
        private static void SetDiaParameters(GroupParams groupParams, Parameters parameters)
        {
            // "Type" is fetched here only to reach "Library type" later. GetLcmsRunType, called on
            // the next line, reads the same control to decide whether the branch runs.
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            if (GetLcmsRunType(parameters).UsesLibrary)
            {
                // "Library type" is a sub-parameter of the selected run type, so this lookup works
                // only after SetLcmsRunType has chosen a library-using type.
                var libraryTypeP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Library type");
                // Set before the branch, because the branch tests this same value.
                libraryTypeP.Value = groupParams.diaLibraryType;
                // Index 0 holds three file lists, and any other index holds one "Libraries" list.
                // This is the same split that GetDiaLibraryPath reads back.
                if (libraryTypeP.Value == 0)
                {
                    //dorlera library
                    libraryTypeP.GetSubParameters().GetParam<string[]>("Peptide files").Value = groupParams.diaPeptidePaths;
                    libraryTypeP.GetSubParameters().GetParam<string[]>("Evidence files").Value = groupParams.diaEvidencePaths;
                    libraryTypeP.GetSubParameters().GetParam<string[]>("Msms files").Value = groupParams.diaMsmsPaths;
                    ((Parameter)libraryTypeP).UpdateControlFromValue();
                }
                else
                {
                    //external library
                    var libraryP = libraryTypeP.GetSubParameters().GetParam<string[]>("Libraries");
                    // In this branch the peptide, evidence and msms file lists are not touched, so
                    // whatever they held before stays.
                    libraryP.Value = groupParams.diaLibraryPaths;
                    ((Parameter)libraryTypeP).UpdateControlFromValue();
                }
            }
        }

        /// <summary>
        /// Stored multiplicity counts from 1 and the control counts from 0. For example,
        /// multiplicity 2 is stored as index 1.
        /// </summary>
        private static void SetMultiplicity(byte multiplicity, int maxLabeledAas, Parameters parameters)
        {
            // The multiplicity chooser lives in the sub-parameters of the run type currently
            // selected, so SetLcmsRunType has to run before this.
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var multiplicityP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            // For example, a stored multiplicity of 3 selects index 2, and a multiplicity of 1
            // selects index 0.
            multiplicityP.Value = multiplicity - 1;
            // The new index is pushed to the control before the sub-parameter lookup below, so
            // that lookup is made under the entry for this multiplicity.
            multiplicityP.UpdateControlFromValue();
            // Index 0 (a single channel) has no "Max. labeled AAs" control.
            if (multiplicityP.Value != 0)
            {
                // With two or more channels, the chosen multiplicity entry holds "Max. labeled
                // AAs". This is the same control that GetMaxLabeledAas reads for non-neuCode MS1
                // run types.
                var maxLabeledAaP = multiplicityP.GetSubParameters().GetParam<int>("Max. labeled AAs");
                maxLabeledAaP.Value = maxLabeledAas;
                maxLabeledAaP.UpdateControlFromValue();
            }
        }

        /// <summary>
        /// NeuCode keeps "Max. labeled AAs" directly under the run type, not under a multiplicity
        /// choice.
        /// </summary>
        private static void SetMaxLabeledAas(int maxLabeledAas, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            // Looked up among the neuCode run type's own sub-parameters. The caller runs this only
            // when neuCode is the stored run type.
            var maxLabeledAaP = runTypeP.GetSubParameters().GetParam<int>("Max. labeled AAs");
            maxLabeledAaP.Value = maxLabeledAas;
            maxLabeledAaP.UpdateControlFromValue();
        }

        /// <summary>
        /// Writes the neuCode mass deviation. GetNeucodeMaxPpm reads the same label and returns 0
        /// for every other run type.
        /// </summary>
        private static void SetNeucodeMaxPpm(double neucodeMaxPpm, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var neucodeMaxPpmP = runTypeP.GetSubParameters().GetParam<double>("Max. mass deviation [ppm]");
            neucodeMaxPpmP.Value = neucodeMaxPpm;
            neucodeMaxPpmP.UpdateControlFromValue();
        }

        /// <summary>
        /// The resolution value is held in the control labelled "Smoothing".
        /// </summary>
        private static void SetNeucodeResolution(double neucodeResolution, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            // Uses the same label, "Smoothing", that GetNeucodeResolution reads, so the resolution
            // value round-trips through that control.
            var resolutionP = runTypeP.GetSubParameters().GetParam<double>("Smoothing");
            resolutionP.Value = neucodeResolution;
            resolutionP.UpdateControlFromValue();
        }

        /// <summary>
        /// The flag is stored under "Smoothing in mDa". GetNeucodeResolutionInMda returns false for
        /// run types other than neuCode.
        /// </summary>
        private static void SetNeucodeResolutionInMda(bool neucodeResolutionInMda, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var resolutionInMdaP = runTypeP.GetSubParameters().GetParam<bool>("Smoothing in mDa");
            resolutionInMdaP.Value = neucodeResolutionInMda;
            resolutionInMdaP.UpdateControlFromValue();
        }

        /// <summary>
        /// The counterpart of GetNeucodeInSilicoLowRes, which returns false for run types other
        /// than neuCode.
        /// </summary>
        private static void SetNeucodeInSilicoLowRes(bool neucodeInSilicoLowRes, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var lowResP = runTypeP.GetSubParameters().GetParam<bool>("Calculate low res data");
            lowResP.Value = neucodeInSilicoLowRes;
            lowResP.UpdateControlFromValue();
        }

        /// <summary>
        /// Indices 0 to 2 must match GetNeucodeIntensityMode.
        /// </summary>
        private static void SetNeucodeIntensityMode(NeucodeIntensityMode mode, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var intensityModeP = runTypeP.GetSubParameters().GetParam<int>("Intensity mode");
            // MaxElutionMaxIso maps to 0, MaxElution to 1 and TotalSum to 2. Any other enum value
            // throws before the control's value is changed.
            switch (mode)
            {
                case NeucodeIntensityMode.MaxElutionMaxIso:
                    intensityModeP.Value = 0;
                    break;
                case NeucodeIntensityMode.MaxElution:
                    intensityModeP.Value = 1;
                    break;
                case NeucodeIntensityMode.TotalSum:
                    intensityModeP.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            // A single control refresh after the switch covers all three cases.
            intensityModeP.UpdateControlFromValue();
        }

        /// <summary>
        /// Requires a run type with a "Multiplicity" control. The caller checks this first.
        /// </summary>
        private static void SetLabels(string[][] labels, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");

            var multiplicityP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            // GetParam without a type argument returns a base Parameter. The cast to Ms1LabelParam
            // throws InvalidCastException if the control under "Labels" is of another type.
            var labelsP = (Ms1LabelParam)multiplicityP.GetSubParameters().GetParam("Labels");
            // Takes the whole jagged table at once, with one row per channel, as GetGroupParams
            // built it.
            labelsP.SetLabels(labels);
            labelsP.UpdateControlFromValue();
        }

        private static void SetLcmsRunType(LcmsRunType value, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            // A run type that is not in allTypes gives index -1.
            runTypeP.Value = Array.IndexOf(LcmsRunTypes.allTypes, value);
            // The new index is pushed to the control before any of the run type's sub-parameters
            // are written by the later setters.
            runTypeP.UpdateControlFromValue();
        }

        /// <summary>
        /// The four indices match GetCrossLinkingType.
        /// </summary>
        private static void SetCrossLinkingType(CrossLinkingType crossLinkingType, Parameters parameters)
        {
            // The index follows the order of the "Cross linking type" list created in
            // GetGroupParameters.
            var crossLinkingTypeP = parameters.GetParam<int>("Cross linking type");
            switch (crossLinkingType)
            {
                case CrossLinkingType.None:
                    crossLinkingTypeP.Value = 0;
                    crossLinkingTypeP.UpdateControlFromValue();
                    break;
                case CrossLinkingType.NotCleavable:
                    crossLinkingTypeP.Value = 1;
                    crossLinkingTypeP.UpdateControlFromValue();
                    break;
                case CrossLinkingType.MS2cleavable:
                    crossLinkingTypeP.Value = 2;
                    crossLinkingTypeP.UpdateControlFromValue();
                    break;
                case CrossLinkingType.MS3cleavable:
                    crossLinkingTypeP.Value = 3;
                    crossLinkingTypeP.UpdateControlFromValue();
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Selects the crosslink mode and fills only the sub-parameters of that mode. Each
        /// sub-parameter set is reached after the mode control is updated, so it belongs to the
        /// newly chosen entry.
        /// </summary>
        private static void SetCrossLinkingMode(CrosslinkMode mode, string[] crosslinkModifications, FastaFileInfo[] crosslinkFastaFiles,
            string[] crosslinkSites, string[] crosslinkNetworkFiles, Parameters parameters)
        {
            // A null list is treated as empty, so modIndex stays -1.
            if (crosslinkModifications == null)
            {
                crosslinkModifications = new string[0];
            }
            // Only the first stored modification is used. A name that is not in the table gives
            // -1.
            string[] modifications = Tables.GetCleavedCrosslinkModifications();
            // -1 is the value written to the Modification chooser when no stored name matches or
            // when no name is stored.
            int modIndex = -1;
            if (crosslinkModifications.Length > 0)
            {
                // For example, stored names {"X", "Y"} look up only "X". The result is -1 if "X"
                // is not in the table.
                modIndex = Array.IndexOf(modifications, crosslinkModifications[0]);
            }

            // Sixteen cases follow, one for each mode-list position from 0 to 15. Each case first
            // selects the mode and refreshes it, and then fills that mode's sub-parameter set.
            var modeP = parameters.GetParamWithSubParams<int>("Mode");
            switch (mode)
            {
                case CrosslinkMode.AllProteinsXAllProteins:
                    // Positions 0, 1 and 5 have empty sub-parameter sets, so only the mode index
                    // is written for them.
                    modeP.Value = 0;
                    modeP.UpdateControlFromValue();
                    break;
                case CrosslinkMode.AllProteinsXIdentifiedProteins:
                    modeP.Value = 1;
                    modeP.UpdateControlFromValue();
                    break;
                case CrosslinkMode.AllProteinsXPeptidesWithMod:
                    modeP.Value = 2;
                    modeP.UpdateControlFromValue();
                    // Gets the sub-parameter set of position 2, which holds only the Modification
                    // chooser.
                    Parameters subParams2 = modeP.GetSubParameters();
                    Parameter<int> modP2 = subParams2.GetParam<int>("Modification");
                    modP2.Value = modIndex;
                    modP2.UpdateControlFromValue();
                    break;
                case CrosslinkMode.AllProteinsXSpecificProteins:
                    modeP.Value = 3;
                    modeP.UpdateControlFromValue();
                    Parameters subParams3 = modeP.GetSubParameters();
                    // This mode uses specific proteins, so GetCrossLinkerMode filled
                    // crosslinkFastaFiles when the group was read. The stored objects are turned
                    // back into the control's table form.
                    var fastaFilesP2 = subParams3.GetParam<string[][]>("Fasta files");
                    // Converts the stored file infos to the table form that the "Fasta files"
                    // control expects.
                    fastaFilesP2.Value = FastaFileInfo.AdaptFastaFiles(crosslinkFastaFiles);
                    fastaFilesP2.UpdateControlFromValue();
                    break;
                case CrosslinkMode.AllProteinsXSpecificSites:
                    modeP.Value = 4;
                    modeP.UpdateControlFromValue();
                    Parameters subParams4 = modeP.GetSubParameters();
                    Parameter<string[]> sitesP2 = subParams4.GetParam<string[]>("Sites");
                    // The stored sites array is written as it is, with no conversion, matching how
                    // GetCrossLinkerMode reads it.
                    sitesP2.Value = crosslinkSites;
                    sitesP2.UpdateControlFromValue();
                    break;
                case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                    modeP.Value = 5;
                    modeP.UpdateControlFromValue();
                    break;
                case CrosslinkMode.IdentifiedProteinsXPeptidesWithMod:
                    modeP.Value = 6;
                    modeP.UpdateControlFromValue();
                    Parameters subParams6 = modeP.GetSubParameters();
                    Parameter<int> modP6 = subParams6.GetParam<int>("Modification");
                    modP6.Value = modIndex;
                    modP6.UpdateControlFromValue();
                    break;
                case CrosslinkMode.IdentifiedProteinsXSpecificProteins:
                    modeP.Value = 7;
                    modeP.UpdateControlFromValue();
                    Parameters subParams7 = modeP.GetSubParameters();
                    var fastaFilesP7 = subParams7.GetParam<string[][]>("Fasta files");
                    fastaFilesP7.Value = FastaFileInfo.AdaptFastaFiles(crosslinkFastaFiles);
                    fastaFilesP7.UpdateControlFromValue();
                    break;
                case CrosslinkMode.IdentifiedProteinsXSpecificSites:
                    modeP.Value = 8;
                    modeP.UpdateControlFromValue();
                    Parameters subParams8 = modeP.GetSubParameters();
                    Parameter<string[]> sitesP8 = subParams8.GetParam<string[]>("Sites");
                    sitesP8.Value = crosslinkSites;
                    sitesP8.UpdateControlFromValue();
                    break;
                case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
                    modeP.Value = 9;
                    modeP.UpdateControlFromValue();
                    Parameters subParams9 = modeP.GetSubParameters();
                    Parameter<int> modP9 = subParams9.GetParam<int>("Modification");
                    modP9.Value = modIndex;
                    modP9.UpdateControlFromValue();
                    break;
                case CrosslinkMode.PeptidesWithModXSpecificProteins:
                    modeP.Value = 10;
                    modeP.UpdateControlFromValue();
                    //modification
                    Parameters subParams10 = modeP.GetSubParameters();
                    // Position 10 holds two controls in one set. The Modification chooser and the
                    // Fasta files control are both found in the same sub-parameters.
                    Parameter<int> modP10 = subParams10.GetParam<int>("Modification");
                    modP10.Value = modIndex;
                    modP10.UpdateControlFromValue();
                    //proteins
                    Parameters subParams11 = modeP.GetSubParameters();
                    var fastaFilesP11 = subParams11.GetParam<string[][]>("Fasta files");
                    fastaFilesP11.Value = FastaFileInfo.AdaptFastaFiles(crosslinkFastaFiles);
                    fastaFilesP11.UpdateControlFromValue();
                    break;
                case CrosslinkMode.PeptidesWithModXSpecificSites:
                    modeP.Value = 11;
                    modeP.UpdateControlFromValue();
                    //modification
                    Parameters subParams12 = modeP.GetSubParameters();
                    // Position 11 combines the Modification chooser with Sites. Both are written
                    // from the one set, just as GetCrossLinkerMode case 11 reads them.
                    Parameter<int> modP12 = subParams12.GetParam<int>("Modification");
                    modP12.Value = modIndex;
                    modP12.UpdateControlFromValue();
                    //sites
                    Parameters subParams13 = modeP.GetSubParameters();
                    Parameter<string[]> sitesP13 = subParams13.GetParam<string[]>("Sites");
                    sitesP13.Value = crosslinkSites;
                    sitesP13.UpdateControlFromValue();
                    break;
                case CrosslinkMode.SpecificProteinsXSpecificProteins:
                    // Position 12 uses the same Fasta files conversion as positions 3 and 7.
                    modeP.Value = 12;
                    modeP.UpdateControlFromValue();
                    Parameters subParams14 = modeP.GetSubParameters();
                    var fastaFilesP14 = subParams14.GetParam<string[][]>("Fasta files");
                    fastaFilesP14.Value = FastaFileInfo.AdaptFastaFiles(crosslinkFastaFiles);
                    fastaFilesP14.UpdateControlFromValue();
                    break;
                case CrosslinkMode.SpecificProteinsXSpecificSites:
                    modeP.Value = 13;
                    modeP.UpdateControlFromValue();
                    //fasta
                    Parameters subParams15 = modeP.GetSubParameters();
                    // Position 13 combines Fasta files and Sites in one set. Both are filled here,
                    // and the modification index is not used.
                    var fastaFilesP15 = subParams15.GetParam<string[][]>("Fasta files");
                    fastaFilesP15.Value = FastaFileInfo.AdaptFastaFiles(crosslinkFastaFiles);
                    fastaFilesP15.UpdateControlFromValue();
                    //sites
                    Parameters subParams16 = modeP.GetSubParameters();
                    Parameter<string[]> sitesP16 = subParams16.GetParam<string[]>("Sites");
                    sitesP16.Value = crosslinkSites;
                    sitesP16.UpdateControlFromValue();
                    break;
                case CrosslinkMode.SpecificSitesXSpecificSites:
                    modeP.Value = 14;
                    modeP.UpdateControlFromValue();
                    Parameters subParams17 = modeP.GetSubParameters();
                    Parameter<string[]> sitesP17 = subParams17.GetParam<string[]>("Sites");
                    sitesP17.Value = crosslinkSites;
                    sitesP17.UpdateControlFromValue();
                    break;
                case CrosslinkMode.ProteinNetwork:
                    // Network file paths are written without conversion, matching how
                    // GetCrossLinkerMode reads them.
                    modeP.Value = 15;
                    modeP.UpdateControlFromValue();
                    Parameters subParams18 = modeP.GetSubParameters();
                    Parameter<string[]> networksP = subParams18.GetParam<string[]>("Network files");
                    networksP.Value = crosslinkNetworkFiles;
                    networksP.UpdateControlFromValue();
                    break;
                default:
                    // A mode outside the sixteen known values throws. Nothing has been written to
                    // the mode control at that point.
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes only when the check box is on. It then uses the first entry of value, the one
        /// list that GetAdditionalVariableModifications produces.
        /// </summary>
        private static void SetAdditionalVariableModifications(IList<string[]> value, Parameters parameters)
        {
            var additionalModificationsP = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            // The box was set from the stored flag just before this call in SetGroupParamsInGui,
            // so this test follows the stored group.
            if (additionalModificationsP.Value)
            {
                var addModsListP = additionalModificationsP.GetSubParameters().GetParam<int[]>("Additional variable modifications");
                // Only value[0] is used, so value must hold at least one list while the box is on.
                // GetAdditionalVariableModifications always returns exactly one list in that
                // state.
                addModsListP.StringValue = StringUtils.Concat(";", value[0]);
            }
        }

        /// <summary>
        /// This mapping includes index 5, but the first-search chooser offers only indices 0 to 4.
        /// </summary>
        private static void SetEnzymeModeFirstSearch(EnzymeMode value, Parameters parameters)
        {
            var firstSearchEnzymeP = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            // The first-search "Digestion mode" lives under the check box. The box must already be
            // on, which SetGroupParamsInGui ensures before it calls this.
            var enzymeP = firstSearchEnzymeP.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            // No control refresh happens in this method. The first-search chooser relies on the
            // final UpdateControlsFromValue call in SetGroupParamsInGui.
            switch (value)
            {
                case EnzymeMode.Specific:
                    enzymeP.Value = 0;
                    break;
                case EnzymeMode.SemispecificFreeNterminus:
                    enzymeP.Value = 1;
                    break;
                case EnzymeMode.SemispecificFreeCterminus:
                    enzymeP.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    enzymeP.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    enzymeP.Value = 4;
                    break;
                case EnzymeMode.None:
                    enzymeP.Value = 5;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static void SetEnzymesFirstSearch(string[] value, Parameters parameters)
        {
            var firstSearchEnzymeP = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            var enzymeP = firstSearchEnzymeP.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            var enzymesP = enzymeP.GetSubParameters().GetParam<int[]>("Enzyme");
            // The names are joined with ';' and given to the enzyme chooser of the chosen
            // first-search mode.
            enzymesP.StringValue = StringUtils.Concat(";", value);
        }

        /// <summary>
        /// Only the first protein list is used, matching GetAdditionalModificationsProteinList,
        /// which wraps a single list.
        /// </summary>
        private static void SetAdditionalModificationsProteinList(IList<string[]> value, Parameters parameters)
        {
            var additionalModificationsP = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            if (additionalModificationsP.Value)
            {
                var proteinsP = additionalModificationsP.GetSubParameters().GetParam<string[]>("Special proteins");
                // An empty list leaves the control's current proteins untouched instead of
                // clearing them.
                if (value.Count > 0)
                {
                    // Only the first list is used. Any later lists in value are ignored.
                    proteinsP.Value = value[0];
                }
            }
        }

        /// <summary>
        /// Requires classic LFQ mode, the only mode with this control.
        /// </summary>
        private static void SetLfqMinRatioCount(int value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            // GetSubParameters returns the set of the chosen LFQ mode. Only classic mode's set
            // contains this label.
            var lfqMinRatioCount = lfqParamsP.GetSubParameters().GetParam<int>("LFQ min. ratio count");
            lfqMinRatioCount.Value = value;
        }

        private static void SetFastLfq(bool value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            // This is set before the neighbour setters, which test this same value to decide
            // whether they write.
            fastLfqP.Value = value;
        }

        private static void SetLfqMinNumberOfNeighbors(int value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            // With Fast LFQ off, the value is dropped. GetLfqMinNumberOfNeighbors then reports 3.
            if (!fastLfqP.Value) return;
            var lfqMinNumberOfNeighborsP = fastLfqP.GetSubParameters().GetParam<int>("LFQ min. number of neighbors");
            lfqMinNumberOfNeighborsP.Value = value;
        }

        /// <summary>
        /// Indices must match the normType value order: None=0, Classic=1, Cluster=2.
        /// </summary>
        private static void SetLfqNormType(LfqNormType value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            // Each LFQ mode has its own norm-type chooser, although both choosers were given the
            // same sub-parameter list.
            var lfqNormTypeP = lfqParamsP.GetSubParameters().GetParamWithSubParams<int>("Normalization type");
            // Any enum value other than the three listed throws before anything is written.
            switch (value)
            {
                case LfqNormType.None:
                    lfqNormTypeP.Value = 0;
                    break;
                case LfqNormType.Classic:
                    lfqNormTypeP.Value = 1;
                    break;
                case LfqNormType.Cluster:
                    lfqNormTypeP.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Only the Cluster norm type (index 2) has a cluster size control.
        /// </summary>
        private static void SetLfqNormClusterSize(int value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var lfqNormTypeP = lfqParamsP.GetSubParameters().GetParamWithSubParams<int>("Normalization type");
            if (lfqNormTypeP.Value != 2) return;
            // With index 2, the chosen set is the third entry of subParamsNormType, the only one
            // that holds "Cluster size".
            var lfqNormClusterSizeP = lfqNormTypeP.GetSubParameters().GetParam<int>("Cluster size");
            lfqNormClusterSizeP.Value = value;
        }


        private static void SetLfqAverageNumberOfNeighbors(int value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            // Uses the same guard as the min. neighbours setter. The average count is written only
            // while Fast LFQ is on.
            if (!fastLfqP.Value) return;
            var lfqAverageNumberOfNeighborsP = fastLfqP.GetSubParameters().GetParam<int>("LFQ average number of neighbors");
            lfqAverageNumberOfNeighborsP.Value = value;
        }

        private static void SetLfqMaxFeatures(bool restrict, int value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var restrictFeaturesP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Restrict features");
            // Unlike the neighbour setters, this one sets its own check box before testing it, so
            // one call restores both the flag and the limit.
            restrictFeaturesP.Value = restrict;
            if (!restrictFeaturesP.Value) return;
            var lfqMaxFeaturesP = restrictFeaturesP.GetSubParameters().GetParam<int>("LFQ max. number of features");
            // Written only when features are restricted. With restriction off, GetLfqMaxFeatures
            // reports 100000.
            lfqMaxFeaturesP.Value = value;
        }

        /// <summary>
        /// Index 2 exists only when LFQ 2.0 is available.
        /// </summary>
        private static void SetLfqMode(LfqMode value, Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            // Maps None to 0, Lfq to 1 and Lfq20 to 2, the same order that GetLfqMode reads back.
            // Any other enum value throws.
            switch (value)
            {
                case LfqMode.None:
                    lfqParamsP.Value = 0;
                    break;
                case LfqMode.Lfq:
                    lfqParamsP.Value = 1;
                    break;
                case LfqMode.Lfq20:
                    lfqParamsP.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            lfqParamsP.UpdateControlFromValue();
        }

        private static void SetEnzymeMode(EnzymeMode value, Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            // Six positions, 0 to 5, in the order of the main digestion list: Specific, the three
            // semi-specific modes, Unspecific and No digestion.
            switch (value)
            {
                case EnzymeMode.Specific:
                    enzymeP.Value = 0;
                    break;
                case EnzymeMode.SemispecificFreeNterminus:
                    enzymeP.Value = 1;
                    break;
                case EnzymeMode.SemispecificFreeCterminus:
                    enzymeP.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    enzymeP.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    enzymeP.Value = 4;
                    break;
                case EnzymeMode.None:
                    enzymeP.Value = 5;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            // Refreshed here so that SetEnzymes and SetMaxMissedCleavages, called later, reach the
            // sub-parameters of the mode just chosen.
            enzymeP.UpdateControlFromValue();
        }

        private static void SetEnzymes(string[] value, Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            // Reached through the current mode's sub-parameters. Positions 4 and 5 have no
            // "Enzyme" control, which is why the caller skips them.
            var enzymesP = enzymeP.GetSubParameters().GetParam<int[]>("Enzyme");
            enzymesP.StringValue = StringUtils.Concat(";", value);
        }

        /// <summary>
        /// Modification names are joined with ';'. The getters split on the same character, so a
        /// name containing ';' would not round-trip.
        /// </summary>
        private static void SetVariableModifications(string[] value, Parameters parameters)
        {
            var variableModificationsP = parameters.GetParam<int[]>("Variable modifications");
            // For example, {"A", "B"} becomes "A;B". GetVariableModifications splits it back on
            // ';' into the same two names.
            variableModificationsP.StringValue = StringUtils.Concat(";", value);
        }

        private static void SetFixedModifications(string[] value, Parameters parameters)
        {
            var fixedModificationsP = parameters.GetParam<int[]>("Fixed modifications");
            // Same encoding as the variable list, applied to the fixed-modification chooser.
            fixedModificationsP.StringValue = StringUtils.Concat(";", value);
        }

        /// <summary>
        /// The check box is set before the list, because the list lives under it.
        /// </summary>
        private static void SetMultiModifications(bool b, string[] value, Parameters parameters)
        {
            var multiModificationsP = parameters.GetParamWithSubParams<bool>("Use multi modification");
            // The box is set first, so the list below is reached under the box's true branch.
            multiModificationsP.Value = b;
            if (b)
            {
                var multiModificationsListP = multiModificationsP.GetSubParameters().GetParam<int[]>("Multi modifications");
                multiModificationsListP.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Writes the reporter settings common to MS2 and MS3. PIF, reporter fraction, base peak
        /// ratio and complementary mode exist only for reporter-ion MS2.
        /// </summary>
        private static void SetIsobaricLabelModifications(LcmsRunType type, IsobaricLabelInfo[] value,
            double reporterMassTolerance,
            bool filterPif,
            double reporterPif,
            double reporterFraction,
            double reporterBasePeakRatio,
            ReporterNormalization norm,
            Parameters parameters,
            ComplementaryReporterType reporterType)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            // For reporter-ion run types, all reporter values live directly in the run type's
            // sub-parameters. The TIMS case uses the "Reporter ions" box instead.
            var runTypeSubParams = runTypeP.GetSubParameters();
            // The label table is rebuilt row by row from the IsobaricLabelInfo array.
            SetIsoLabelMods(runTypeSubParams, value);
            runTypeSubParams.GetParam<double>("Reporter mass tol. [Da]").Value = reporterMassTolerance;

            // None maps to 0, MedianOfRatioToReference to 1 and WeightedMedianOfRatioToReference
            // to 2.
            runTypeSubParams.GetParam<int>("Normalization").Value = ReporterNormToIndex(norm);

            // For reporter-ion MS3, the PIF, fraction, base peak ratio and Mode controls are left
            // untouched.
            if (type.Equals(LcmsRunTypes.reporterIonMs2))
            {
                var filters = runTypeSubParams.GetParamWithSubParams<bool>("Filter by PIF");
                filters.Value = filterPif;
                // The PIF threshold control exists only while "Filter by PIF" is on.
                if (filterPif)
                {
                    filters.GetSubParameters().GetParam<double>("Min. reporter PIF").Value = reporterPif;

                }
                runTypeSubParams.GetParam<double>("Min. reporter fraction").Value = reporterFraction;

                runTypeSubParams.GetParam<double>("Min. base peak ratio").Value = reporterBasePeakRatio;
                // Maps the complementary reporter type from None=0 to NeutralLoss2=3, the inverse
                // of IndexToReporterType.
                runTypeSubParams.GetParam<int>("Mode").Value = ReporterTypeToIndex(reporterType);
            }
        }

        private static void SetIsoLabelMods(Parameters px, IsobaricLabelInfo[] value)
        {
            // The same label exists under the run type and under the TIMS "Reporter ions" box. px
            // decides which of the two is written.
            var modsIsoP = px.GetParam<string[][]>("Isobaric labels");
            modsIsoP.Value = GetIsoLabelModsTable(value);
            modsIsoP.UpdateControlFromValue();
        }

        /// <summary>
        /// One table row per label, in the column order of GetIsoLabelModsTableRow.
        /// IsobaricLabelInfo(row) reads it back.
        /// </summary>
        public static string[][] GetIsoLabelModsTable(IsobaricLabelInfo[] value)
        {
            // One row per label. An empty array gives an empty table.
            string[][] tmp = new string[value.Length][];

            for (var i = 0; i < tmp.Length; i++)
            {
                tmp[i] = GetIsoLabelModsTableRow(value[i]);
            }
            return tmp;
        }

        private static string[] GetIsoLabelModsTableRow(IsobaricLabelInfo ili)
        {
            // Columns: internal label, terminal label, correction factors −2, −1, +1, +2, then the
            // TMT-like flag.
            return new[]{ili.internalLabel, ili.terminalLabel, ili.correctionFactorM2.ToString(),
                    ili.correctionFactorM1.ToString(), ili.correctionFactorP1.ToString(),
                    ili.correctionFactorP2.ToString(), ili.tmtLike.ToString()};
        }

        /// <summary>
        /// The inverse of IndexToReporterType. Both must keep the same order.
        /// </summary>
        public static int ReporterTypeToIndex(ComplementaryReporterType reporterType)
        {
            // Must stay the inverse of IndexToReporterType. For example, NeutralLoss maps to 2,
            // and 2 maps back to NeutralLoss.
            switch (reporterType)
            {
                case ComplementaryReporterType.None:
                    return 0;
                case ComplementaryReporterType.ChargedLoss:
                    return 1;
                case ComplementaryReporterType.NeutralLoss:
                    return 2;
                case ComplementaryReporterType.NeutralLoss2:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The inverse of IndexToReporterNorm.
        /// </summary>
        public static int ReporterNormToIndex(ReporterNormalization reporterType)
        {
            // WeightedMedianOfRatioToReference maps to 2, and IndexToReporterNorm(2) returns it.
            // Any other enum value throws.
            switch (reporterType)
            {
                case ReporterNormalization.None:
                    return 0;
                case ReporterNormalization.MedianOfRatioToReference:
                    return 1;
                case ReporterNormalization.WeightedMedianOfRatioToReference:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Used when reading both the run type's "Normalization" and the TIMS reporter
        /// "Normalization". An index outside 0 to 2 throws.
        /// </summary>
        public static ReporterNormalization IndexToReporterNorm(int reporterType)
        {
            switch (reporterType)
            {
                case 0:
                    return ReporterNormalization.None;
                case 1:
                    return ReporterNormalization.MedianOfRatioToReference;
                case 2:
                    return ReporterNormalization.WeightedMedianOfRatioToReference;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static void SetNeucodeLabelModifications(string[] value, Parameters parameters)
        {
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var runTypeSubParams = runTypeP.GetSubParameters();
            // The neuCode "Labels" chooser holds names. They are written as one ';'-joined string,
            // like the modification lists.
            Parameter<int[]> neucodeLabelsP = runTypeSubParams.GetParam<int[]>("Labels");
            neucodeLabelsP.StringValue = StringUtils.Concat(";", value);
            neucodeLabelsP.UpdateControlFromValue();
        }

        private static void SetFirstSearchVariableModifications(string[] value, Parameters parameters)
        {
            var firstSearchVarModsP = parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search");
            if (firstSearchVarModsP.Value)
            {
                var firstSearchVarModsListP = firstSearchVarModsP.GetSubParameters().GetParam<int[]>("Variable modifications for first search");
                firstSearchVarModsListP.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Only "Specific" digestion (index 0) has this control. SetEnzymeMode must run first.
        /// </summary>
        private static void SetMaxMissedCleavages(int maxMissedCleavages, Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            // Positions 1 to 5 have no missed-cleavages control. For them the stored value is
            // dropped, and GetMaxMissedCleavages returns 0.
            if (enzymeP.Value == 0)
            {
                var missedCleavagesP = enzymeP.GetSubParameters().GetParam<int>("Max. missed cleavages");
                missedCleavagesP.Value = maxMissedCleavages;
            }
        }

        /// <summary>
        /// Applies only to TIMS run types, which have these three controls.
        /// </summary>
        private static void SetTimsSubparamsFeatures(GroupParams groupParams, Parameters parameters)
        {
            // Reads the run type from the control, not from groupParams, so this relies on
            // SetLcmsRunType having run first.
            if (!GetLcmsRunType(parameters).IsTims) return;

            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var runTypeSubparams = runTypeP.GetSubParameters();

            // Half width and step are integers and resolution is a double, matching how the TIMS
            // getters read them back.
            runTypeSubparams.GetParam<int>("TIMS half width").Value = groupParams.timsHalfWidth;
            runTypeSubparams.GetParam<int>("TIMS step").Value = groupParams.timsStep;
            runTypeSubparams.GetParam<double>("TIMS resolution").Value = groupParams.timsResolution;
        }

        /// <summary>
        /// Only timsDda has the MS/MS and reporter-ion controls.
        /// </summary>
        private static void SetTimsSubparamsMsms(GroupParams groupParams, Parameters parameters)
        {
            // Narrower than the features setter: this applies only to timsDda, not to every TIMS
            // run type.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.timsDda)) return;

            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            var runTypeSubparams = runTypeP.GetSubParameters();

            runTypeSubparams.GetParam<double>("TIMS min ms/ms intensity").Value = groupParams.timsMinMsmsIntensity;
            runTypeSubparams.GetParam<bool>("TIMS remove precursor").Value = groupParams.timsRemovePrecursor;
            runTypeSubparams.GetParam<bool>("TIMS collapse ms/ms").Value = groupParams.timsCollapseMsms;

            var reporterIonsP = runTypeSubparams.GetParamWithSubParams<bool>("Reporter ions");
            // This value is stored as timsIsobaricLabels. GetIsobaricLabelModifications sets that
            // field to true only when this box is on.
            reporterIonsP.Value = groupParams.timsIsobaricLabels;
            // The isobaric labels and tolerance are written into the TIMS reporter-ion
            // sub-parameters, not into the run type's own set.
            if (reporterIonsP.Value)
            {
                var reporterIonsSubparams = reporterIonsP.GetSubParameters();

                // Uses the same isobaricLabels array that non-TIMS reporter runs store, because
                // the record has one label list for both cases.
                SetIsoLabelMods(reporterIonsSubparams, groupParams.isobaricLabels);
                reporterIonsSubparams.GetParam<double>("Reporter mass tol. [Da]").Value = groupParams.reporterMassTolerance;
            }
        }

        private static void SetMatchLibraryFile(string value, Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            // Each of the four library setters tests the same box. SetGroupParamsInGui sets that
            // box just before the first of them.
            if (matchLibraryP.Value)
            {
                var libraryFile = matchLibraryP.GetSubParameters().GetParam<string>("Library file");
                libraryFile.Value = value;
            }
        }

        private static void SetMatchLibraryMassTolPpm(double value, Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            if (matchLibraryP.Value)
            {
                var libraryFile = matchLibraryP.GetSubParameters().GetParam<double>("Mass tolerance [ppm]");
                libraryFile.Value = value;
            }
        }

        private static void SetMatchLibraryTimeTolMin(double value, Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            if (matchLibraryP.Value)
            {
                var libraryFile = matchLibraryP.GetSubParameters().GetParam<double>("Time tolerance [min]");
                libraryFile.Value = value;
            }
        }

        private static void SetMatchLabelTimeTolMin(double value, Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            if (matchLibraryP.Value)
            {
                var matchLabelTimeTolMinP = matchLibraryP.GetSubParameters().GetParam<double>("Time tolerance for label [min]");
                matchLabelTimeTolMinP.Value = value;
            }
        }

        /// <summary>
        /// Uses the instrument's own Index as the chooser position. This assumes it matches the
        /// GetAllInstruments order.
        /// </summary>
        private static void SetMsInstrument(MsInstrument value, Parameters param)
        {
            var msInstrumentType = param.GetParamWithSubParams<int>("Instrument type");
            // value.Index is written as the chooser position directly, with no lookup in the
            // instrument list.
            msInstrumentType.Value = value.Index;
            msInstrumentType.UpdateControlFromValue();
        }

        /// <summary>
        /// Requires the instrument to be selected already, so these values land in its
        /// sub-parameter set. For every unit choice, 0 means ppm and 1 means the other unit.
        /// </summary>
        private static void SetInstrumentSpecificParameters(GroupParams gp, Parameters param)
        {
            var instrumentParam = param.GetParamWithSubParams<int>("Instrument type");
            // This is the sub-parameter set of the instrument just selected. Each label below must
            // exist in that set for the write to find its control.
            var iparam = instrumentParam.GetSubParameters();

            iparam.GetParam<double>("First search peptide tolerance").Value = gp.firstSearchTol;
            iparam.GetParam<double>("Main search peptide tolerance").Value = gp.mainSearchTol;
            // true is written as index 0 and false as index 1. GetSearchTolInPpm reads index 0
            // back as true.
            iparam.GetParam<int>("Peptide tolerance unit").Value = gp.searchTolInPpm ? 0 : 1;
            iparam.GetParam<int>("Min. peak length").Value = gp.minPeakLen;
            iparam.GetParam<int>("Min. DIA peak length").Value = gp.diaMinPeakLen;
            iparam.GetParam<bool>("Individual peptide mass tolerance").Value = gp.doMassFiltering;
            iparam.GetParam<double>("Isotope match tolerance").Value = gp.isotopeMatchTol;
            iparam.GetParam<double>("Centroid match tolerance").Value = gp.centroidMatchTol;
            iparam.GetParam<bool>("Cut peaks").Value = gp.cutPeaks;
            iparam.GetParam<int>("Gap scans").Value = gp.gapScans;

            iparam.GetParam<double>("Centroid half width").Value = gp.centroidHalfWidth;
            iparam.GetParam<double>("Time valley factor").Value = gp.valleyFactor;
            iparam.GetParam<double>("Isotope valley factor").Value = gp.isotopeValleyFactor;
            iparam.GetParam<double>("Isotope time correlation").Value = gp.isotopeTimeCorrelation;
            iparam.GetParam<double>("Theoretical isotope correlation").Value = gp.theorIsotopeCorrelation;
            // Same unit encoding as the peptide tolerance: ppm is index 0, and
            // GetRecalibrationInPpm treats only 0 as ppm.
            iparam.GetParam<int>("Recalibration unit").Value = gp.recalibrationInPpm ? 0 : 1;
            iparam.GetParam<double>("Min score for recalibration").Value = gp.minScoreForCalibration;
            iparam.GetParam<bool>("Intensity dependent calibration").Value = gp.intensityDependentCalibration;
            iparam.GetParam<bool>("Advanced peak splitting").Value = gp.advancedPeakSplitting;
            iparam.GetParam<double>("Intensity threshold MS1").Value = gp.intensityThresholdMs1;
            iparam.GetParam<double>("Intensity threshold MS2").Value = gp.intensityThresholdMs2;
            iparam.GetParam<bool>("Use MS1 centroids").Value = gp.useMs1Centroids;
            iparam.GetParam<bool>("Use MS2 centroids").Value = gp.useMs2Centroids;
            // The isotope match, centroid match and centroid half-width units all follow the same
            // 0-means-ppm encoding.
            iparam.GetParam<int>("Isotope match tolerance unit").Value = gp.isotopeMatchTolInPpm ? 0 : 1;
            iparam.GetParam<int>("Centroid match tolerance unit").Value = gp.centroidMatchTolInPpm ? 0 : 1;
            iparam.GetParam<int>("Centroid half width unit").Value = gp.centroidHalfWidthInPpm ? 0 : 1;
            iparam.GetParam<int>("Max. charge").Value = gp.maxCharge;
            // Converted through the enum-to-index switch, which throws for an unknown enum value.
            iparam.GetParam<int>("Intensity determination").Value = GetIntensityDetermination(gp.intensityDetermination);
            iparam.GetParam<bool>("Check mass deficit").Value = gp.checkMassDeficit;
            iparam.GetParam<double>("DIA initial precursor mass tolerance [ppm]").Value = gp.diaInitialPrecMassTolPpm;
            iparam.GetParam<double>("DIA initial fragment mass tolerance [ppm]").Value = gp.diaInitialFragMassTolPpm;
            iparam.GetParam<double>("DIA corr. threshold for feature clustering").Value = gp.diaCorrThresholdFeatureClustering;
            iparam.GetParam<double>("DIA prec. mass tol. for feat. clustering [ppm]").Value = gp.diaPrecTolPpmFeatureClustering;
            iparam.GetParam<double>("DIA frag. mass tol. for feat. clustering [ppm]").Value = gp.diaFragTolPpmFeatureClustering;
            iparam.GetParam<int>("DIA score N").Value = gp.diaScoreN;
            iparam.GetParam<double>("DIA min. score").Value = gp.diaMinScore;
            // The enum value is used directly as the index, as GetCentroidPosition casts back.
            iparam.GetParam<int>("Centroid Position").Value = (int)gp.centroidPosition;
            // An explicit switch is used when writing. The reader uses a plain cast when reading
            // back.
            iparam.GetParam<int>("DIA quant method").Value = GetDiaQuantMethod(gp.diaQuantMethod);
            iparam.GetParam<int>("DIA feature quant method").Value = GetDiaFeatureQuantMethod(gp.diaFeatureQuantMethod);
            iparam.GetParam<int>("DIA top N fragments for quant").Value = gp.diaTopNForQuant;
            iparam.GetParam<double>("DIA top msms intensity quantile for quant")
                .Value = gp.diaTopMsmsIntensityQuantileForQuant;
            iparam.GetParam<double>("DIA min. msms intensity for quant")
                .Value = gp.diaMinMsmsIntensityForQuant;
            // The precursor filter type is written through its switch: Basic 0, Multiplexed 1 and
            // LibraryMs1 2.
            iparam.GetParam<int>("DIA precursor filter type").Value = GetDiaPrecursorFilterType(gp.diaPrecursorFilterType);
            // The XGBoost objective is written through its switch. GetDiaXgBoostLearningObjective
            // casts the index back.
            iparam.GetParam<int>("DIA XGBoost learning objective").Value = GetDiaXgBoostLearningObjective(gp.diaXgBoostLearningObjective);
            iparam.GetParam<int>("DIA min. fragment overlap score").Value = gp.diaMinFragmentOverlapScore;
            iparam.GetParam<double>("DIA min. precursor score").Value = gp.diaMinPrecursorScore;
            iparam.GetParam<double>("DIA min. profile correlation").Value = gp.diaMinProfileCorrelation;
            iparam.GetParam<double>("DIA XGBoost Base Score").Value = gp.diaXgBoostBaseScore;
            iparam.GetParam<int>("DIA XGBoost Estimators").Value = gp.diaXgBoostEstimators;
            iparam.GetParam<double>("DIA XGBoost Gamma").Value = gp.diaXgBoostGamma;
            iparam.GetParam<int>("DIA XGBoost Max Delta Step").Value = gp.diaXgBoostMaxDeltaStep;
            iparam.GetParam<int>("DIA XGBoost Maximum Tree Depth").Value = gp.diaXgBoostMaximumTreeDepth;
            iparam.GetParam<double>("DIA XGBoost Sub Sample").Value = gp.diaXgBoostSubSample;
            iparam.GetParam<int>("DIA XGBoost Min child weight").Value = gp.diaXgBoostMinChildWeight;
            iparam.GetParam<bool>("DIA global ML").Value = gp.diaGlobalMl;
            iparam.GetParam<bool>("DIA adaptive mass accuracy").Value = gp.diaAdaptiveMassAccuracy;
            iparam.GetParam<double>("DIA mass window factor").Value = gp.diaMassWindowFactor;
            iparam.GetParam<bool>("DIA RT prediction").Value = gp.diaRtPrediction;
            iparam.GetParam<bool>("DIA RT prediction second round").Value = gp.diaRtPredictionSecondRound;
            iparam.GetParam<bool>("DIA no ML").Value = gp.diaNoMl;
            iparam.GetParam<bool>("DIA permute RT").Value = gp.diaPermuteRt;
            iparam.GetParam<bool>("DIA permute CCS").Value = gp.diaPermuteCcs;
            iparam.GetParam<bool>("DIA background subtraction").Value = gp.diaBackgroundSubtraction;
            iparam.GetParam<double>("DIA background subtraction quantile").Value = gp.diaBackgroundSubtractionQuantile;
            iparam.GetParam<double>("DIA background subtraction factor").Value = gp.diaBackgroundSubtractionFactor;
            iparam.GetParam<bool>("DIA LFQ weighted median").Value = gp.diaLfqWeightedMedian;
        }

        /// <summary>
        /// Indices 0 to 8 are the "DIA quant method" positions. The reader casts the index straight
        /// to the enum, so the enum values must equal these indices.
        /// </summary>
        private static int GetDiaQuantMethod(DiaQuantMethod m)
        {
            // For example, BestFitSkewNorm is written as 5. The cast in
            // GetDiaQuantMethod(Parameters) then turns 5 back into the enum member whose value is
            // 5.
            switch (m)
            {
                case DiaQuantMethod.BestFitPeak:
                    return 0;
                case DiaQuantMethod.AdvancedPeakSplitter:
                    return 1;
                case DiaQuantMethod.BestFitDist:
                    return 2;
                case DiaQuantMethod.BestFitDistOffset:
                    return 3;
                case DiaQuantMethod.BestFitMaxPeak:
                    return 4;
                case DiaQuantMethod.BestFitSkewNorm:
                    return 5;
                case DiaQuantMethod.BestFitSkewNormOffset:
                    return 6;
                case DiaQuantMethod.BestFitSkewNormAPS:
                    return 7;
                case DiaQuantMethod.TopElutionRange:
                    return 8;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The reader casts the index straight to DiaFeatureQuantMethod.
        /// </summary>
        private static int GetDiaFeatureQuantMethod(DiaFeatureQuantMethod m)
        {
            // HillFit maps to 0, Average to 1 and AdvancedPeakSplitter to 2. Any other enum value
            // throws.
            switch (m)
            {
                case DiaFeatureQuantMethod.HillFit:
                    return 0;
                case DiaFeatureQuantMethod.Average:
                    return 1;
                case DiaFeatureQuantMethod.AdvancedPeakSplitter:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The reader casts the index straight to PrecursorFilterType.
        /// </summary>
        private static int GetDiaPrecursorFilterType(PrecursorFilterType m)
        {
            // Basic maps to 0, Multiplexed to 1 and LibraryMs1 to 2. The reader casts these
            // indices back without a switch.
            switch (m)
            {
                case PrecursorFilterType.Basic:
                    return 0;
                case PrecursorFilterType.Multiplexed:
                    return 1;
                case PrecursorFilterType.LibraryMs1:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static int GetDiaXgBoostLearningObjective(DiaXgBoostLearningObjective m)
        {
            // BinaryLogistic maps to 0, RegLinear to 1, RegLogistic to 2 and RegTweedie to 3. The
            // reader casts the index back.
            switch (m)
            {
                case DiaXgBoostLearningObjective.BinaryLogistic:
                    return 0;
                case DiaXgBoostLearningObjective.RegLinear:
                    return 1;
                case DiaXgBoostLearningObjective.RegLogistic:
                    return 2;
                case DiaXgBoostLearningObjective.RegTweedie:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns 1 for run types without MS1 labels. Otherwise it returns the chosen index + 1.
        /// For example, index 2 means three channels.
        /// </summary>
        private static byte GetMultiplicity(Parameters parameters)
        {
            // Reading the run type first already pulls the "Type" control state. The five-part
            // test that follows decides whether a multiplicity chooser exists.
            var runType = GetLcmsRunType(parameters);
            if (!runType.IsReporterQuant &&
                !runType.Equals(LcmsRunTypes.quantificationOnlyNoCalib) &&
                !runType.IsTims &&
                !runType.Equals(LcmsRunTypes.neuCode) &&
                !runType.IsDia)
            {
                var runTypeP = parameters.GetParamWithSubParams<int>("Type");
                // The same control is pulled a second time here, before its sub-parameters are
                // used.
                runTypeP.SetValueFromControl();
                var multiplicityP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
                multiplicityP.SetValueFromControl();
                return (byte)(multiplicityP.Value + 1);
            }
            return 1;
        }

        /// <summary>
        /// Returns the labels of channel ind, or an empty array for run types without a
        /// multiplicity control.
        /// </summary>
        private static string[] GetLabels(int ind, Parameters parameters)
        {
            // Uses the same run-type test as GetMultiplicity, so the two agree on whether labels
            // exist.
            var runType = GetLcmsRunType(parameters);
            if (!runType.IsReporterQuant &&
                !runType.Equals(LcmsRunTypes.quantificationOnlyNoCalib) &&
                !runType.IsTims &&
                !runType.Equals(LcmsRunTypes.neuCode) &&
                !runType.IsDia)
            {
                var runTypeP = parameters.GetParamWithSubParams<int>("Type");
                runTypeP.SetValueFromControl();
                var multiplicityP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
                multiplicityP.SetValueFromControl();
                // The same cast as in SetLabels. It throws InvalidCastException if "Labels" is of
                // another parameter type.
                var labelsP = (Ms1LabelParam)multiplicityP.GetSubParameters().GetParam("Labels");
                labelsP.SetValueFromControl();
                // ind counts from 0, and GetGroupParams asks for channels 0 to multiplicity minus
                // 1.
                return labelsP.GetLabels(ind);
            }
            // This empty row is what every run type without a multiplicity chooser stores as its
            // single channel.
            return new string[0];
        }

        /// <summary>
        /// Non-specific digestion modes have no missed-cleavages control, so they give 0.
        /// </summary>
        private static int GetMaxMissedCleavages(Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            enzymeP.SetValueFromControl();
            // Any index above 0 returns here, so only Specific reaches the control. For example,
            // Semi-specific (index 3) gives 0.
            if (enzymeP.Value > 0) return 0;
            var maxMissedCleavagesP = enzymeP.GetSubParameters().GetParam<int>("Max. missed cleavages");
            maxMissedCleavagesP.SetValueFromControl();
            return maxMissedCleavagesP.Value;
        }

        /// <summary>
        /// 0.0 when matching from file is off. The same applies to the two tolerance readers below.
        /// </summary>
        private static double GetMatchLibraryTimeTolMin(Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            matchLibraryP.SetValueFromControl();
            // With matching off, the stored tolerance is 0.0, not the control's default of 1.
            if (!matchLibraryP.Value) return 0.0;

            var massTolP = matchLibraryP.GetSubParameters().GetParam<double>("Time tolerance [min]");
            massTolP.SetValueFromControl();
            return massTolP.Value;
        }

        private static double GetMatchLabelTimeTolMin(Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            matchLibraryP.SetValueFromControl();
            // The control's default is 2 minutes, but 0.0 is reported when matching is off.
            if (!matchLibraryP.Value) return 0.0;

            var timeTolP = matchLibraryP.GetSubParameters().GetParam<double>("Time tolerance for label [min]");
            timeTolP.SetValueFromControl();
            return timeTolP.Value;
        }

        private static double GetMatchLibraryMassTolPpm(Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            matchLibraryP.SetValueFromControl();
            // The control's default is 20 ppm, but 0.0 is reported when matching is off.
            if (!matchLibraryP.Value) return 0.0;

            var massTolP = matchLibraryP.GetSubParameters().GetParam<double>("Mass tolerance [ppm]");
            massTolP.SetValueFromControl();
            return massTolP.Value;
        }

        /// <summary>
        /// An empty string when matching from file is off.
        /// </summary>
        private static string GetLibraryFile(Parameters parameters)
        {
            var matchLibraryP = parameters.GetParamWithSubParams<bool>("Match from file");
            matchLibraryP.SetValueFromControl();
            // An empty string is returned, not null.
            if (!matchLibraryP.Value) return "";

            var libraryP = matchLibraryP.GetSubParameters().GetParam<string>("Library file");
            libraryP.SetValueFromControl();
            return libraryP.Value;
        }

        private static MatchType GetMatchType(int value)
        {
            // Indices 0 to 3 follow the order of the hidden "Match type" list. Any other index
            // throws.
            switch (value)
            {
                case 0:
                    return MatchType.MatchFromAndTo;
                case 1:
                    return MatchType.MatchFrom;
                case 2:
                    return MatchType.MatchTo;
                case 3:
                    return MatchType.NoMatching;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static int GetMaxCharge(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            // Every instrument getter starts by pulling the instrument index, so GetSubParameters
            // returns the set of the instrument chosen on screen.
            instrumentP.SetValueFromControl();
            var maxChargeP = instrumentP.GetSubParameters().GetParam<int>("Max. charge");
            maxChargeP.SetValueFromControl();
            return maxChargeP.Value2;
        }

        private static bool GetIntensityDependentCalibration(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // Reads the calibration flag from the chosen instrument's set.
            // SetInstrumentSpecificParameters writes the same label.
            var intensityDependentCalibrationP = instrumentP.GetSubParameters().GetParam<bool>("Intensity dependent calibration");
            intensityDependentCalibrationP.SetValueFromControl();
            return intensityDependentCalibrationP.Value2;
        }

        private static bool GetuseMs1Centroids(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // The MS1 and MS2 centroid flags are two separate controls under the same instrument
            // set.
            var useMs1CentroidsP = instrumentP.GetSubParameters().GetParam<bool>("Use MS1 centroids");
            useMs1CentroidsP.SetValueFromControl();
            return useMs1CentroidsP.Value2;
        }

        private static bool GetuseMs2Centroids(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var useUseMs2CentroidsP = instrumentP.GetSubParameters().GetParam<bool>("Use MS2 centroids");
            useUseMs2CentroidsP.SetValueFromControl();
            return useUseMs2CentroidsP.Value2;
        }

        private static bool GetRecalibrationInPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var recalibrationParamP = instrumentP.GetSubParameters().GetParam<int>("Recalibration unit");
            recalibrationParamP.SetValueFromControl();
            var recalibrationParam = recalibrationParamP.Value2;
            // 0 means ppm. Any other index, such as 1, gives false.
            return recalibrationParam == 0;
        }

        private static bool GetCheckMassDeficit(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // Reads a plain flag from the instrument set. There is no unit or index mapping here.
            var checkMassDeficitParamP = instrumentP.GetSubParameters().GetParam<bool>("Check mass deficit");
            checkMassDeficitParamP.SetValueFromControl();
            var checkMassDeficitParam = checkMassDeficitParamP.Value2;
            return checkMassDeficitParam;
        }

        private static bool GetAdvancedPeakSplitting(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var advancedPeakSplittingParamP = instrumentP.GetSubParameters().GetParam<bool>("Advanced peak splitting");
            advancedPeakSplittingParamP.SetValueFromControl();
            var advancedPeakSplittingParam = advancedPeakSplittingParamP.Value2;
            return advancedPeakSplittingParam;
        }

        private static double GetIntensityThresholdMs1(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // MS1 and MS2 intensity thresholds are separate double controls, each read from the
            // chosen instrument's set.
            var intensityThresholdMs1P = instrumentP.GetSubParameters().GetParam<double>("Intensity threshold MS1");
            intensityThresholdMs1P.SetValueFromControl();
            var intensityThresholdMs1 = intensityThresholdMs1P.Value2;
            return intensityThresholdMs1;
        }

        private static double GetIntensityThresholdMs2(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var intensityThresholdParamP = instrumentP.GetSubParameters().GetParam<double>("Intensity threshold MS2");
            intensityThresholdParamP.SetValueFromControl();
            var intensityThresholdParam = intensityThresholdParamP.Value2;
            return intensityThresholdParam;
        }

        private static double GetMinScoreForCalibration(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // The recalibration score threshold belongs to the instrument set, not to the search
            // group.
            var mSParamP = instrumentP.GetSubParameters().GetParam<double>("Min score for recalibration");
            mSParamP.SetValueFromControl();
            var mSParam = mSParamP.Value2;
            return mSParam;
        }

        private static double GetTheorIsotopeCorrelation(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var theorIsotopeCorrParamP = instrumentP.GetSubParameters().GetParam<double>("Theoretical isotope correlation");
            theorIsotopeCorrParamP.SetValueFromControl();
            var theorIsotopeCorrelation = theorIsotopeCorrParamP.Value2;
            return theorIsotopeCorrelation;
        }

        private static double GetIsotopeTimeCorrelation(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var isotopeTimeCorrParamP = instrumentP.GetSubParameters().GetParam<double>("Isotope time correlation");
            isotopeTimeCorrParamP.SetValueFromControl();
            var isotopeTimeCorrelation = isotopeTimeCorrParamP.Value2;
            return isotopeTimeCorrelation;
        }

        private static double GetValleyFactor(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // The time valley factor and the isotope valley factor below are separate controls
            // with different labels.
            var valleyFactorParamP = instrumentP.GetSubParameters().GetParam<double>("Time valley factor");
            valleyFactorParamP.SetValueFromControl();
            var valleyFactorParam = valleyFactorParamP.Value2;
            return valleyFactorParam;
        }

        private static double GetIsotopeValleyFactor(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var isotopeValleyFactorParamP = instrumentP.GetSubParameters().GetParam<double>("Isotope valley factor");
            isotopeValleyFactorParamP.SetValueFromControl();
            var isotopeValleyFactorParam = isotopeValleyFactorParamP.Value2;
            return isotopeValleyFactorParam;
        }

        private static bool GetCentroidMatchTolInPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var mzMatchParamP = instrumentP.GetSubParameters().GetParam<int>("Centroid match tolerance unit");
            mzMatchParamP.SetValueFromControl();
            var mzMatchParam = mzMatchParamP.Value2;
            // Same encoding as the other unit choices: only index 0 gives ppm.
            return mzMatchParam == 0;
        }

        private static double GetCentroidMatchTol(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var mzMatchParamP = instrumentP.GetSubParameters().GetParam<double>("Centroid match tolerance");
            mzMatchParamP.SetValueFromControl();
            var mzMatchParam = mzMatchParamP.Value2;
            return mzMatchParam;
        }

        private static bool GetCutPeaks(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // Cut peaks and gap scans are separate instrument settings, each read by its own
            // label.
            var isCuttingPeaksParamP = instrumentP.GetSubParameters().GetParam<bool>("Cut peaks");
            isCuttingPeaksParamP.SetValueFromControl();
            var isCuttingPeaksParam = isCuttingPeaksParamP.Value2;
            return isCuttingPeaksParam;
        }

        private static int GetGapScans(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var gapScansParamP = instrumentP.GetSubParameters().GetParam<int>("Gap scans");
            gapScansParamP.SetValueFromControl();
            var gapScansParam = gapScansParamP.Value2;
            return gapScansParam;
        }

        private static bool GetCentroidHalfWidthInPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var massHalfWidthParamP = instrumentP.GetSubParameters().GetParam<int>("Centroid half width unit");
            massHalfWidthParamP.SetValueFromControl();
            var massHalfWidthParam = massHalfWidthParamP.Value2;
            // Only index 0 of the half-width unit gives ppm.
            return massHalfWidthParam == 0;
        }

        private static double GetCentroidHalfWidth(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var massHalfWidthParamP = instrumentP.GetSubParameters().GetParam<double>("Centroid half width");
            massHalfWidthParamP.SetValueFromControl();
            var massHalfWidthParam = massHalfWidthParamP.Value2;
            return massHalfWidthParam;
        }

        private static bool GetIsotopeMatchTolInPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var isotopeMatchParamP = instrumentP.GetSubParameters().GetParam<int>("Isotope match tolerance unit");
            isotopeMatchParamP.SetValueFromControl();
            var isotopeMatchParam = isotopeMatchParamP.Value2;
            // Only index 0 of the isotope match unit gives ppm.
            return isotopeMatchParam == 0;
        }

        private static double GetIsotopeMatchTol(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var isotopeMatchParamP = instrumentP.GetSubParameters().GetParam<double>("Isotope match tolerance");
            isotopeMatchParamP.SetValueFromControl();
            var isotopeMatchParam = isotopeMatchParamP.Value2;
            return isotopeMatchParam;
        }

        private static bool GetIndividualPeptideMassTolerances(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // The field is named doMassFiltering in GroupParams, but the control label is
            // "Individual peptide mass tolerance". The setter writes the same label.
            var doMassFilteringParamP = instrumentP.GetSubParameters().GetParam<bool>("Individual peptide mass tolerance");
            doMassFilteringParamP.SetValueFromControl();
            var doMassFilteringParam = doMassFilteringParamP.Value2;
            return doMassFilteringParam;
        }

        private static int GetMinPeakLength(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // Min. peak length and Min. DIA peak length are separate integer controls. GroupParams
            // stores them as minPeakLen and diaMinPeakLen.
            var minPeakLenParamP = instrumentP.GetSubParameters().GetParam<int>("Min. peak length");
            minPeakLenParamP.SetValueFromControl();
            var minPeakLen = minPeakLenParamP.Value2;
            return minPeakLen;
        }

        private static int GetDiaMinPeakLength(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaPeakLenParamP = instrumentP.GetSubParameters().GetParam<int>("Min. DIA peak length");
            diaPeakLenParamP.SetValueFromControl();
            var minDiaPeakLen = diaPeakLenParamP.Value2;
            return minDiaPeakLen;
        }

        private static double GetFirstSearchTol(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // The first search and main search tolerances share one unit choice, which
            // GetSearchTolInPpm reads.
            var firstSearchMassParamP = instrumentP.GetSubParameters().GetParam<double>("First search peptide tolerance");
            firstSearchMassParamP.SetValueFromControl();
            var firstSearchMassParam = firstSearchMassParamP.Value2;
            return firstSearchMassParam;
        }

        private static double GetMainSearchTol(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var mainSearchMassParamP = instrumentP.GetSubParameters().GetParam<double>("Main search peptide tolerance");
            mainSearchMassParamP.SetValueFromControl();
            var mainSearchMassParam = mainSearchMassParamP.Value2;
            return mainSearchMassParam;
        }

        private static bool GetSearchTolInPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var searchMassTolInPpmP = instrumentP.GetSubParameters().GetParam<int>("Peptide tolerance unit");
            searchMassTolInPpmP.SetValueFromControl();
            // Only index 0 of the peptide tolerance unit gives ppm.
            return searchMassTolInPpmP.Value2 == 0;
        }

        private static double GetDiaCorrThresholdFeatureClustering(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // All DIA getters below read from the chosen instrument's set, not from the run type.
            var diaCorrThresholdFeatureClusteringP = instrumentP.GetSubParameters().GetParam<double>("DIA corr. threshold for feature clustering");
            diaCorrThresholdFeatureClusteringP.SetValueFromControl();
            return diaCorrThresholdFeatureClusteringP.Value2;
        }

        private static double GetDiaInitialPrecMassTolPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaInitialPrecMassTolPpmP = instrumentP.GetSubParameters().GetParam<double>("DIA initial precursor mass tolerance [ppm]");
            diaInitialPrecMassTolPpmP.SetValueFromControl();
            return diaInitialPrecMassTolPpmP.Value2;
        }

        private static double GetDiaPrecTolPpmFeatureClustering(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaPrecTolPpmFeatureClusteringP = instrumentP.GetSubParameters().GetParam<double>("DIA prec. mass tol. for feat. clustering [ppm]");
            diaPrecTolPpmFeatureClusteringP.SetValueFromControl();
            return diaPrecTolPpmFeatureClusteringP.Value2;
        }

        private static double GetDiaInitialFragMassTolPpm(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaInitialFragMassTolPpmP = instrumentP.GetSubParameters().GetParam<double>("DIA initial fragment mass tolerance [ppm]");
            diaInitialFragMassTolPpmP.SetValueFromControl();
            return diaInitialFragMassTolPpmP.Value2;
        }

        private static double GetDiaFragTolPpmFeatureClustering(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaFragTolPpmFeatureClusteringP = instrumentP.GetSubParameters().GetParam<double>("DIA frag. mass tol. for feat. clustering [ppm]");
            diaFragTolPpmFeatureClusteringP.SetValueFromControl();
            return diaFragTolPpmFeatureClusteringP.Value2;
        }

        private static int GetDiaScoreN(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaScoreNP = instrumentP.GetSubParameters().GetParam<int>("DIA score N");
            diaScoreNP.SetValueFromControl();
            return diaScoreNP.Value2;
        }

        private static double GetDiaMinScore(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaMinScoreP = instrumentP.GetSubParameters().GetParam<double>("DIA min. score");
            diaMinScoreP.SetValueFromControl();
            return diaMinScoreP.Value2;
        }

        private static DiaQuantMethod GetDiaQuantMethod(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaQuantMethodP = instrumentP.GetSubParameters().GetParam<int>("DIA quant method");
            diaQuantMethodP.SetValueFromControl();
            // A plain cast: an index with no matching member still becomes an enum value without
            // an exception, unlike the switch-based readers.
            return (DiaQuantMethod)diaQuantMethodP.Value2;
        }

        private static DiaFeatureQuantMethod GetDiaFeatureQuantMethod(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaQuantMethodP = instrumentP.GetSubParameters().GetParam<int>("DIA feature quant method");
            diaQuantMethodP.SetValueFromControl();
            // Same plain cast as the DIA quant method, here to DiaFeatureQuantMethod.
            return (DiaFeatureQuantMethod)diaQuantMethodP.Value2;
        }

        private static int GetDiaTopNFragmentsForQuant(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<int>("DIA top N fragments for quant");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaMinMsmsIntensityForQuant(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA min. msms intensity for quant");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaTopMsmsIntensityQuantileForQuant(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA top msms intensity quantile for quant");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static PrecursorFilterType GetDiaPrecursorFilterType(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaPrecursorFilterTypeP = instrumentP.GetSubParameters().GetParam<int>("DIA precursor filter type");
            diaPrecursorFilterTypeP.SetValueFromControl();
            // Plain cast to PrecursorFilterType. The writer maps Basic, Multiplexed and LibraryMs1
            // to 0, 1 and 2.
            return (PrecursorFilterType)diaPrecursorFilterTypeP.Value2;
        }

        private static DiaXgBoostLearningObjective GetDiaXgBoostLearningObjective(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaXgBoostObjectiveP = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost learning objective");
            diaXgBoostObjectiveP.SetValueFromControl();
            // Plain cast to DiaXgBoostLearningObjective. The switch-based reader of the same
            // control further down throws for indices outside 0 to 3.
            return (DiaXgBoostLearningObjective)diaXgBoostObjectiveP.Value2;
        }

        private static int GetDiaMinOverlap(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            // This label holds an integer, and the setter writes gp.diaMinFragmentOverlapScore
            // into it as an int.
            var diaMinOverlapP = instrumentP.GetSubParameters().GetParam<int>("DIA min. fragment overlap score");
            diaMinOverlapP.SetValueFromControl();
            return diaMinOverlapP.Value2;
        }

        private static double GetDiaMinPrecursorScore(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaMinPrecursorScore = instrumentP.GetSubParameters().GetParam<double>("DIA min. precursor score");
            diaMinPrecursorScore.SetValueFromControl();
            return diaMinPrecursorScore.Value2;
        }

        private static double GetDiaMinProfileCorrelation(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaMinProfileCorrelation = instrumentP.GetSubParameters().GetParam<double>("DIA min. profile correlation");
            diaMinProfileCorrelation.SetValueFromControl();
            return diaMinProfileCorrelation.Value2;
        }

        private static double GetDiaXgBoostBaseScore(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaXgBoostBaseScoreP = instrumentP.GetSubParameters().GetParam<double>("DIA XGBoost Base Score");
            diaXgBoostBaseScoreP.SetValueFromControl();
            return diaXgBoostBaseScoreP.Value2;
        }

        private static double GetDiaXgBoostSubSample(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var diaXgBoostSubSampleP = instrumentP.GetSubParameters().GetParam<double>("DIA XGBoost Sub Sample");
            diaXgBoostSubSampleP.SetValueFromControl();
            return diaXgBoostSubSampleP.Value2;
        }

        private static int GetDiaXgBoostMinChildWeight(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost Min child weight");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetDiaXgBoostEstimators(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost Estimators");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaXgBoostGamma(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA XGBoost Gamma");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetDiaXgBoostMaxDeltaStep(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost Max Delta Step");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetDiaXgBoostMaximumTreeDepth(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost Maximum Tree Depth");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaMassWindowFactor(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA mass window factor");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaAdaptiveMassAccuracy(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA adaptive mass accuracy");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaRtPrediction(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA RT prediction");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaRtPredictionSecondRound(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA RT prediction second round");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaNoMl(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA no ML");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaPermuteRt(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA permute RT");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaPermuteCcs(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA permute CCS");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaBackgroundSubtraction(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA background subtraction");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaLfqWeightedMedian(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA LFQ weighted median");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaBackgroundSubtractionQuantile(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA background subtraction quantile");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetDiaBackgroundSubtractionFactor(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<double>("DIA background subtraction factor");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetDiaGlobalMl(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var p = instrumentP.GetSubParameters().GetParam<bool>("DIA global ML");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// 0 for non-TIMS run types, which lack the TIMS controls.
        /// </summary>
        private static int GetImsHalfWidth(Parameters parameters)
        {
            var runType = GetLcmsRunType(parameters);
            // Non-TIMS run types return 0 before "Type" sub-parameters are looked up, because
            // these labels exist only under TIMS entries.
            if (!runType.IsTims) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsHalfWidthP = runTypeSubparams.GetParam<int>("TIMS half width");
            timsHalfWidthP.SetValueFromControl();
            return timsHalfWidthP.Value2;
        }

        private static int GetImsStep(Parameters parameters)
        {
            var runType = GetLcmsRunType(parameters);
            if (!runType.IsTims) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsStepP = runTypeSubparams.GetParam<int>("TIMS step");
            timsStepP.SetValueFromControl();
            return timsStepP.Value2;
        }

        private static double GetImsResolution(Parameters parameters)
        {
            var runType = GetLcmsRunType(parameters);
            if (!runType.IsTims) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsResolutionP = runTypeSubparams.GetParam<double>("TIMS resolution");
            timsResolutionP.SetValueFromControl();
            return timsResolutionP.Value2;
        }

        /// <summary>
        /// The non-timsDda defaults are 0 for intensity and true for both flags below.
        /// </summary>
        private static double GetImsMinMsmsIntensity(Parameters parameters)
        {
            // Returns 0 for every run type other than timsDda.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.timsDda)) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsMinMsmsIntensityP = runTypeSubparams.GetParam<double>("TIMS min ms/ms intensity");
            timsMinMsmsIntensityP.SetValueFromControl();
            return timsMinMsmsIntensityP.Value2;
        }

        private static bool GetImsRemovePrecursor(Parameters parameters)
        {
            // Returns true, not false, when the run type is not timsDda.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.timsDda)) return true;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsRemovePrecursorP = runTypeSubparams.GetParam<bool>("TIMS remove precursor");
            timsRemovePrecursorP.SetValueFromControl();
            return timsRemovePrecursorP.Value2;
        }

        private static bool GetImsCollapseMsms(Parameters parameters)
        {
            // Like the remove-precursor flag, this returns true outside timsDda.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.timsDda)) return true;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubparams = runTypeP.GetSubParameters();

            var timsCollapseMsmsP = runTypeSubparams.GetParam<bool>("TIMS collapse ms/ms");
            timsCollapseMsmsP.SetValueFromControl();
            return timsCollapseMsmsP.Value2;
        }

        /// <summary>
        /// Indices 0 to 3 must match GetIntensityDetermination(IntensityDetermination).
        /// </summary>
        private static IntensityDetermination GetIntensityDetermination(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var intensityDeterminationParamP = instrumentP.GetSubParameters().GetParam<int>("Intensity determination");
            intensityDeterminationParamP.SetValueFromControl();
            var intensityDeterminationParam = intensityDeterminationParamP.Value2;
            // Maps the index to the enum, the inverse of the enum-to-index switch used when
            // writing. Any other index throws.
            switch (intensityDeterminationParam)
            {
                case 0:
                    return IntensityDetermination.Sum;
                case 1:
                    return IntensityDetermination.Unused;
                case 2:
                    return IntensityDetermination.Maximum;
                case 3:
                    return IntensityDetermination.MaximumNonCentroided;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// A switch-based reader of the XGBoost objective. Unlike the cast in
        /// GetDiaXgBoostLearningObjective, it throws for an index outside 0 to 3.
        /// </summary>
        private static DiaXgBoostLearningObjective GetdiaXgBoostLearningObjective(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var intensityDeterminationParamP = instrumentP.GetSubParameters().GetParam<int>("DIA XGBoost learning objective");
            intensityDeterminationParamP.SetValueFromControl();
            var intensityDeterminationParam = intensityDeterminationParamP.Value2;
            switch (intensityDeterminationParam)
            {
                case 0:
                    return DiaXgBoostLearningObjective.BinaryLogistic;
                case 1:
                    return DiaXgBoostLearningObjective.RegLinear;
                case 2:
                    return DiaXgBoostLearningObjective.RegLogistic;
                case 3:
                    return DiaXgBoostLearningObjective.RegTweedie;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static CentroidPosition GetCentroidPosition(Parameters parameters)
        {
            var instrumentP = parameters.GetParamWithSubParams<int>("Instrument type");
            instrumentP.SetValueFromControl();
            var centroidPositionIndex = instrumentP.GetSubParameters().GetParam<int>("Centroid Position");
            centroidPositionIndex.SetValueFromControl();
            var centroidPosition = centroidPositionIndex.Value2;
            // The index is cast to CentroidPosition unchanged, matching the (int) cast in
            // SetInstrumentSpecificParameters.
            return (CentroidPosition)centroidPosition;
        }

        /// <summary>
        /// Returns the linker by name, matching how it is restored.
        /// </summary>
        private static string GetCrossLinker(Parameters parameters)
        {
            var crossLinkParam = parameters.GetParam<int>("Linker");
            crossLinkParam.SetValueFromControl();
            return crossLinkParam.StringValue;
        }

        private static CrossLinkingType GetCrossLinkingType(Parameters parameters)
        {
            var crosslinkingTypeParam = parameters.GetParam<int>("Cross linking type");
            crosslinkingTypeParam.SetValueFromControl();
            // Value is read after it has been pulled from the control. Indices above 3 throw.
            switch (crosslinkingTypeParam.Value)
            {
                case 0:
                    return CrossLinkingType.None;
                case 1:
                    return CrossLinkingType.NotCleavable;
                case 2:
                    return CrossLinkingType.MS2cleavable;
                case 3:
                    return CrossLinkingType.MS3cleavable;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Reads the crosslink mode and fills only the outputs its sub-parameters provide. For
        /// example, mode 10 fills modifications and fastaFiles and leaves sites empty.
        /// </summary>
        private static CrosslinkMode GetCrossLinkerMode(Parameters parameters, out string[] modifications, out FastaFileInfo[] fastaFiles, out string[] sites, out string[] networkFiles)
        {
            // Every output gets a value up front, so every return path leaves the out parameters
            // assigned as C# requires.
            modifications = new string[0];
            // Stays null for modes without specific proteins.
            fastaFiles = null;
            sites = new string[0];
            networkFiles = new string[0];
            var modeParam = parameters.GetParamWithSubParams<int>("Mode");
            modeParam.SetValueFromControl();

            switch (modeParam.Value)
            {
                case 0:
                    return CrosslinkMode.AllProteinsXAllProteins;
                case 1:
                    return CrosslinkMode.AllProteinsXIdentifiedProteins;
                case 2:
                    // The chooser's index into GetCleavedCrosslinkModifications is turned back
                    // into an array holding one name.
                    Parameters subParams3 = modeParam.GetSubParameters();
                    Parameter<int> modParam3 = subParams3.GetParam<int>("Modification");
                    modParam3.SetValueFromControl();
                    int modIndex3 = modParam3.Value;
                    // An index below 0 means no modification was chosen and gives an empty array.
                    modifications = modIndex3 < 0 ? new string[0] : new[] { Tables.GetCleavedCrosslinkModifications()[modIndex3] };
                    return CrosslinkMode.AllProteinsXPeptidesWithMod;
                case 3:
                    Parameters subParams4 = modeParam.GetSubParameters();
                    Parameter<string[][]> fastaFilesP4 = subParams4.GetParam<string[][]>("Fasta files");
                    fastaFilesP4.SetValueFromControl();
                    // The overload of AdaptFastaFiles that takes the table turns its rows into
                    // FastaFileInfo objects. This is the reverse of the conversion in
                    // SetCrossLinkingMode.
                    fastaFiles = FastaFileInfo.AdaptFastaFiles(fastaFilesP4.Value);
                    return CrosslinkMode.AllProteinsXSpecificProteins;
                case 4:
                    Parameters subParams5 = modeParam.GetSubParameters();
                    Parameter<string[]> sitesParam5 = subParams5.GetParam<string[]>("Sites");
                    sitesParam5.SetValueFromControl();
                    // Sites are returned exactly as the control holds them.
                    sites = sitesParam5.Value;
                    return CrosslinkMode.AllProteinsXSpecificSites;
                case 5:
                    return CrosslinkMode.IdentifiedProteinsXIdentifiedProteins;
                case 6:
                    Parameters subParams7 = modeParam.GetSubParameters();
                    Parameter<int> modParam7 = subParams7.GetParam<int>("Modification");
                    modParam7.SetValueFromControl();
                    int modIndex7 = modParam7.Value;
                    modifications = modIndex7 < 0 ? new string[0] : new[] { Tables.GetCleavedCrosslinkModifications()[modIndex7] };
                    return CrosslinkMode.IdentifiedProteinsXPeptidesWithMod;
                case 7:
                    Parameters subParams8 = modeParam.GetSubParameters();
                    Parameter<string[][]> fastaFilesP8 = subParams8.GetParam<string[][]>("Fasta files");
                    fastaFilesP8.SetValueFromControl();
                    fastaFiles = FastaFileInfo.AdaptFastaFiles(fastaFilesP8.Value);
                    return CrosslinkMode.IdentifiedProteinsXSpecificProteins;
                case 8:
                    Parameters subParams9 = modeParam.GetSubParameters();
                    Parameter<string[]> sitesParam9 = subParams9.GetParam<string[]>("Sites");
                    sitesParam9.SetValueFromControl();
                    sites = sitesParam9.Value;
                    return CrosslinkMode.IdentifiedProteinsXSpecificSites;
                case 9:
                    Parameters subParams10 = modeParam.GetSubParameters();
                    Parameter<int> modParam10 = subParams10.GetParam<int>("Modification");
                    modParam10.SetValueFromControl();
                    int modIndex10 = modParam10.Value;
                    modifications = modIndex10 < 0 ? new string[0] : new[] { Tables.GetCleavedCrosslinkModifications()[modIndex10] };
                    return CrosslinkMode.PeptidesWithModXPeptidesWithMod;
                case 10://peptides with spec. mod, specific proteins
                    Parameters subParams11 = modeParam.GetSubParameters();
                    Parameter<int> modParam11 = subParams11.GetParam<int>("Modification");
                    modParam11.SetValueFromControl();
                    int modIndex11 = modParam11.Value;
                    // Mode 10 fills both modifications and fastaFiles from the one sub-parameter
                    // set. The sites output stays empty.
                    modifications = modIndex11 < 0 ? new string[0] : new[] { Tables.GetCleavedCrosslinkModifications()[modIndex11] };
                    Parameters subParams12 = modeParam.GetSubParameters();
                    Parameter<string[][]> fastaFilesP12 = subParams12.GetParam<string[][]>("Fasta files");
                    fastaFilesP12.SetValueFromControl();
                    fastaFiles = FastaFileInfo.AdaptFastaFiles(fastaFilesP12.Value);
                    return CrosslinkMode.PeptidesWithModXSpecificProteins;
                case 11://peptides with spec. mod,specific sites
                    Parameters subParams13 = modeParam.GetSubParameters();
                    Parameter<int> modParam13 = subParams13.GetParam<int>("Modification");
                    modParam13.SetValueFromControl();
                    int modIndex13 = modParam13.Value;
                    // Mode 11 fills modifications and sites. fastaFiles stays null.
                    modifications = modIndex13 < 0 ? new string[0] : new[] { Tables.GetCleavedCrosslinkModifications()[modIndex13] };
                    Parameters subParams14 = modeParam.GetSubParameters();
                    Parameter<string[]> sitesParam14 = subParams14.GetParam<string[]>("Sites");
                    sitesParam14.SetValueFromControl();
                    sites = sitesParam14.Value;
                    return CrosslinkMode.PeptidesWithModXSpecificSites;
                case 12:
                    Parameters subParams15 = modeParam.GetSubParameters();
                    Parameter<string[][]> fastaFilesP15 = subParams15.GetParam<string[][]>("Fasta files");
                    fastaFilesP15.SetValueFromControl();
                    fastaFiles = FastaFileInfo.AdaptFastaFiles(fastaFilesP15.Value);
                    return CrosslinkMode.SpecificProteinsXSpecificProteins;
                case 13:
                    Parameters subParams16 = modeParam.GetSubParameters();
                    Parameter<string[][]> fastaFilesP16 = subParams16.GetParam<string[][]>("Fasta files");
                    fastaFilesP16.SetValueFromControl();
                    // Mode 13 fills fastaFiles and sites. The modifications output stays empty.
                    fastaFiles = FastaFileInfo.AdaptFastaFiles(fastaFilesP16.Value);
                    Parameters subParams17 = modeParam.GetSubParameters();
                    Parameter<string[]> sitesParam17 = subParams17.GetParam<string[]>("Sites");
                    sitesParam17.SetValueFromControl();
                    sites = sitesParam17.Value;
                    return CrosslinkMode.SpecificProteinsXSpecificSites;
                case 14:
                    Parameters subParams18 = modeParam.GetSubParameters();
                    Parameter<string[]> sitesParam18 = subParams18.GetParam<string[]>("Sites");
                    sitesParam18.SetValueFromControl();
                    sites = sitesParam18.Value;
                    return CrosslinkMode.SpecificSitesXSpecificSites;
                case 15:
                    Parameters subParams19 = modeParam.GetSubParameters();
                    Parameter<string[]> filesParam19 = subParams19.GetParam<string[]>("Network files");
                    filesParam19.SetValueFromControl();
                    networkFiles = filesParam19.Value;
                    // Only mode 15 fills networkFiles.
                    return CrosslinkMode.ProteinNetwork;
                default:
                    // A mode index outside 0 to 15 throws. The default outputs were already
                    // assigned before that point.
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// NeuCode reads "Max. labeled AAs" directly under the run type. Plain MS1 types read it
        /// under the multiplicity choice, and index 0 (a single channel) gives 0.
        /// </summary>
        private static int GetMaxLabeledAas(Parameters parameters)
        {
            // Unlike the multiplicity test elsewhere, neuCode is not excluded here, because
            // neuCode has its own "Max. labeled AAs".
            var runType = GetLcmsRunType(parameters);
            if (!runType.IsReporterQuant &&
                !runType.Equals(LcmsRunTypes.quantificationOnlyNoCalib) &&
                !runType.IsTims &&
                !runType.IsDia)
            {
                if (runType.Equals(LcmsRunTypes.neuCode))
                {
                    var type = parameters.GetParamWithSubParams<int>("Type");
                    type.SetValueFromControl();
                    var maxLabeledAaP = type.GetSubParameters().GetParam<int>("Max. labeled AAs");
                    // Read directly under the neuCode run type, where SetMaxLabeledAas writes it.
                    return maxLabeledAaP.Value2;
                }
                var runTypeP = parameters.GetParamWithSubParams<int>("Type");
                runTypeP.SetValueFromControl();
                var multiplicityP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
                multiplicityP.SetValueFromControl();
                // Index 0 (one channel) has no such control, so 0 is reported.
                if (multiplicityP.Value == 0)
                {
                    return 0;
                }
                var p = multiplicityP.GetSubParameters().GetParam<int>("Max. labeled AAs");
                return p.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Library type 0 returns the three DorleRa file lists and an empty path array. Any other
        /// type returns the "Libraries" paths and empty lists.
        /// </summary>
        private static string[] GetDiaLibraryPath(Parameters parameters, out int libraryType, out string[] peptideFiles, out string[] evidenceFiles, out string[] msmsFiles)
        {
            // Run types without a library get empty lists and library type 0, even though they
            // have no library section at all.
            if (!GetLcmsRunType(parameters).UsesLibrary)
            {
                peptideFiles = new string[0];
                evidenceFiles = new string[0];
                msmsFiles = new string[0];
                libraryType = 0;
                return new string[0];
            }

            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var dataTypeP = runTypeP.GetSubParameters().GetParamWithSubParams<int>("Library type");
            dataTypeP.SetValueFromControl();
            // The chosen index is returned as libraryType whether or not it is 0.
            libraryType = dataTypeP.Value;

            if (dataTypeP.Value == 0)
            {
                // For index 0, the three file lists come back through the out parameters, and the
                // return value is empty.
                peptideFiles = dataTypeP.GetSubParameters().GetParam<string[]>("Peptide files").Value;
                evidenceFiles = dataTypeP.GetSubParameters().GetParam<string[]>("Evidence files").Value;
                msmsFiles = dataTypeP.GetSubParameters().GetParam<string[]>("Msms files").Value;
                return new string[0];
            }
            peptideFiles = new string[0];
            evidenceFiles = new string[0];
            msmsFiles = new string[0];

            var fileParam = dataTypeP.GetSubParameters().GetParam<string[]>("Libraries");
            // For any other index, the paths under "Libraries" are the return value, and the three
            // lists are empty.
            return fileParam.Value2;
        }

        private static double GetNeucodeMaxPpm(Parameters parameters)
        {
            // Returns 0 for run types other than neuCode.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.neuCode)) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var p = runTypeP.GetSubParameters().GetParam<double>("Max. mass deviation [ppm]");
            return p.Value2;
        }

        private static double GetNeucodeResolution(Parameters parameters)
        {
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.neuCode)) return 0;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var p = runTypeP.GetSubParameters().GetParam<double>("Smoothing");
            return p.Value2;
        }

        private static bool GetNeucodeResolutionInMda(Parameters parameters)
        {
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.neuCode)) return false;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var p = runTypeP.GetSubParameters().GetParam<bool>("Smoothing in mDa");
            return p.Value2;
        }

        private static bool GetNeucodeInSilicoLowRes(Parameters parameters)
        {
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.neuCode)) return false;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var p = runTypeP.GetSubParameters().GetParam<bool>("Calculate low res data");
            return p.Value2;
        }

        private static NeucodeIntensityMode GetNeucodeIntensityMode(Parameters parameters)
        {
            // Non-neuCode runs get MaxElutionMaxIso, the value for index 0.
            if (!GetLcmsRunType(parameters).Equals(LcmsRunTypes.neuCode)) return NeucodeIntensityMode.MaxElutionMaxIso;
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var p = runTypeP.GetSubParameters().GetParam<int>("Intensity mode");
            // Indices 0 to 2 follow the order that SetNeucodeIntensityMode writes. Any other index
            // throws.
            switch (p.Value2)
            {
                case 0:
                    return NeucodeIntensityMode.MaxElutionMaxIso;
                case 1:
                    return NeucodeIntensityMode.MaxElution;
                case 2:
                    return NeucodeIntensityMode.TotalSum;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static string[][] GetAdditionalVariableModifications(Parameters parameters)
        {
            var additionalModificationsP = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            additionalModificationsP.SetValueFromControl();
            if (additionalModificationsP.Value)
            {
                var additionalModificationsList = additionalModificationsP.GetSubParameters().GetParam<int[]>("Additional variable modifications");
                additionalModificationsList.SetValueFromControl();
                // Wrapped as a single list, which is what SetAdditionalVariableModifications reads
                // back as value[0].
                return new[] { additionalModificationsList.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) };
            }
            // With the box off, an empty outer array comes back.
            // SetAdditionalVariableModifications does not index it in that state, because the same
            // box is off when it runs.
            return new string[0][];
        }

        private static string[] GetFirstSearchVariableModifications(Parameters parameters)
        {
            var firstSearchVarMods = parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search");
            firstSearchVarMods.SetValueFromControl();
            if (firstSearchVarMods.Value)
            {
                var variableModificationsFirstSearch = firstSearchVarMods.GetSubParameters().GetParam<int[]>("Variable modifications for first search");
                variableModificationsFirstSearch.SetValueFromControl();
                // For example, "A;;B" splits into "A" and "B", and an empty string gives no names.
                return variableModificationsFirstSearch.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        private static string[] GetNeucodeLabelModifications(Parameters parameters)
        {
            var runType = GetLcmsRunType(parameters);
            // Empty for every run type other than neuCode.
            if (!runType.Equals(LcmsRunTypes.neuCode)) return new string[0];
            var runTypeP = parameters.GetParamWithSubParams<int>("Type");
            runTypeP.SetValueFromControl();
            var runTypeSubParams = runTypeP.GetSubParameters();
            var neucodeLabelsPList = runTypeSubParams.GetParam<int[]>("Labels");
            neucodeLabelsPList.SetValueFromControl();
            // Uses the same ';' split with empty entries removed as the modification lists.
            return neucodeLabelsPList.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }


        /// <summary>
        /// timsDda keeps its reporter settings under "Reporter ions". Other reporter run types keep
        /// them directly under the run type. Every other run type gets NaN or default outputs and
        /// no labels.
        /// </summary>
        private static IsobaricLabelInfo[] GetIsobaricLabelModifications(Parameters parameters, out double reporterMassTolerance,
            out bool filterPif,
            out double reporterPif,
            out double reporterFraction,
            out double reporterBasePeakRatio,
            out bool timsIsobaricLabels,
            out ComplementaryReporterType reporterType,
            out ReporterNormalization reporterNormalization)
        {
            var runType = GetLcmsRunType(parameters);
            // timsDda is tested before IsReporterQuant, so its reporter settings are always taken
            // from the "Reporter ions" box.
            if (runType.Equals(LcmsRunTypes.timsDda))
            {
                var runTypeP = parameters.GetParamWithSubParams<int>("Type");
                runTypeP.SetValueFromControl();
                var runTypeSubParams = runTypeP.GetSubParameters();
                var reporterIonsP = runTypeSubParams.GetParamWithSubParams<bool>("Reporter ions");
                reporterIonsP.SetValueFromControl();
                // With reporter ions off, the outputs are the same as for a run type without
                // reporters.
                if (!reporterIonsP.Value)
                {
                    reporterMassTolerance = double.NaN;
                    filterPif = false;
                    reporterPif = double.NaN;
                    reporterFraction = double.NaN;
                    reporterBasePeakRatio = double.NaN;
                    timsIsobaricLabels = false;
                    reporterType = ComplementaryReporterType.None;
                    reporterNormalization = ReporterNormalization.None;
                    return new IsobaricLabelInfo[0];
                }
                var tmp = reporterIonsP.GetSubParameters();
                var tdLabels = GetIsoLabelMods(tmp);
                var massTol1P = reporterIonsP.GetSubParameters().GetParam<double>("Reporter mass tol. [Da]");
                massTol1P.SetValueFromControl();
                var reporterNormalizationP = reporterIonsP.GetSubParameters().GetParam<int>("Normalization");
                reporterNormalizationP.SetValueFromControl();
                // Only the mass tolerance, the labels and the normalization come from controls.
                // The MS2-only outputs are fixed at NaN or false for TIMS.
                reporterMassTolerance = massTol1P.Value;
                filterPif = false;
                reporterPif = double.NaN;
                reporterFraction = double.NaN;
                reporterBasePeakRatio = double.NaN;
                // true is what SetTimsSubparamsMsms writes back into the "Reporter ions" box on
                // reload.
                timsIsobaricLabels = true;
                reporterType = ComplementaryReporterType.None;
                reporterNormalization = IndexToReporterNorm(reporterNormalizationP.Value);
                return tdLabels;
            }
            // Run types that are neither timsDda nor reporter-quant types end here.
            if (!runType.IsReporterQuant)
            {
                reporterMassTolerance = double.NaN;
                filterPif = false;
                reporterPif = double.NaN;
                reporterFraction = double.NaN;
                reporterBasePeakRatio = double.NaN;
                timsIsobaricLabels = false;
                reporterType = ComplementaryReporterType.None;
                reporterNormalization = ReporterNormalization.None;
                return new IsobaricLabelInfo[0];
            }
            var runTypeP1 = parameters.GetParamWithSubParams<int>("Type");
            runTypeP1.SetValueFromControl();
            var runTypeSubParams1 = runTypeP1.GetSubParameters();
            var isobaricLabels = GetIsoLabelMods(runTypeSubParams1);
            var massTolP = runTypeSubParams1.GetParam<double>("Reporter mass tol. [Da]");
            massTolP.SetValueFromControl();
            reporterMassTolerance = massTolP.Value;

            // For MS3 the MS2-only controls are not read, and their outputs are set to 0.
            if (runType.Equals(LcmsRunTypes.reporterIonMs3))
            {
                filterPif = false;
                reporterPif = 0.0;
                reporterFraction = 0.0;
                // MS3 uses 0 for these outputs rather than the NaN used when there are no
                // reporters.
                reporterBasePeakRatio = 0;
                reporterType = ComplementaryReporterType.None;
            }
            else
            {
                var filters = runTypeSubParams1.GetParamWithSubParams<bool>("Filter by PIF");
                filters.SetValueFromControl();
                filterPif = filters.Value;
                // 0.0 when PIF filtering is off. The threshold is read only while the box is on.
                reporterPif = 0.0;
                if (filterPif)
                {
                    var reporterPifP = filters.GetSubParameters().GetParam<double>("Min. reporter PIF");
                    reporterPifP.SetValueFromControl();
                    reporterPif = reporterPifP.Value;
                }

                var basePeak = runTypeSubParams1.GetParam<double>("Min. base peak ratio");
                basePeak.SetValueFromControl();
                reporterBasePeakRatio = basePeak.Value;

                var repFrac = runTypeSubParams1.GetParam<double>("Min. reporter fraction");
                repFrac.SetValueFromControl();
                reporterFraction = repFrac.Value;

                var reporterTypeP = runTypeSubParams1.GetParam<int>("Mode");
                reporterTypeP.SetValueFromControl();
                // Indices 0 to 3 are mapped by IndexToReporterType. Other indices throw.
                reporterType = IndexToReporterType(reporterTypeP.Value);
            }
            var reporterNormalizationP1 = runTypeSubParams1.GetParam<int>("Normalization");
            reporterNormalizationP1.SetValueFromControl();
            // The normalization is read for both MS2 and MS3.
            reporterNormalization = IndexToReporterNorm(reporterNormalizationP1.Value);
            timsIsobaricLabels = false;
            return isobaricLabels;
        }

        /// <summary>
        /// One IsobaricLabelInfo per table row, in table order.
        /// </summary>
        private static IsobaricLabelInfo[] GetIsoLabelMods(Parameters pxx)
        {
            var isoModsP = pxx.GetParam<string[][]>("Isobaric labels");
            // Each table row is parsed by the IsobaricLabelInfo(row) constructor, the reverse of
            // GetIsoLabelModsTableRow.
            isoModsP.SetValueFromControl();
            var tmp = new List<IsobaricLabelInfo>();
            foreach (var row in isoModsP.Value)
            {
                tmp.Add(new IsobaricLabelInfo(row));
            }
            return tmp.ToArray();
        }

        private static ComplementaryReporterType IndexToReporterType(int value)
        {
            // The inverse of ReporterTypeToIndex. Indices outside 0 to 3 throw.
            switch (value)
            {
                case 0:
                    return ComplementaryReporterType.None;
                case 1:
                    return ComplementaryReporterType.ChargedLoss;
                case 2:
                    return ComplementaryReporterType.NeutralLoss;
                case 3:
                    return ComplementaryReporterType.NeutralLoss2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static string[] GetVariableModifications(Parameters parameters)
        {
            var variableModificationsP = parameters.GetParam<int[]>("Variable modifications");
            variableModificationsP.SetValueFromControl();
            // Names are taken from StringValue, not from the selected indices, so GroupParams
            // stores names rather than table positions.
            return variableModificationsP.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] GetFixedModifications(Parameters parameters)
        {
            var fixedModificationsP = parameters.GetParam<int[]>("Fixed modifications");
            fixedModificationsP.SetValueFromControl();
            // Same name-based reading as the variable list, on the fixed chooser.
            return fixedModificationsP.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] GetMultiModifications(Parameters parameters)
        {
            var multiModificationsP = parameters.GetParamWithSubParams<bool>("Use multi modification");
            // Empty when the multi-modification box is off.
            if (multiModificationsP.Value)
            {
                var multiModificationsList = multiModificationsP.GetSubParameters().GetParam<int[]>("Multi modifications");
                multiModificationsList.SetValueFromControl();
                return multiModificationsList.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        private static bool GetUseMultiModification(Parameters parameters)
        {
            // Reads the box as a plain bool parameter. It is the same control that
            // GetMultiModifications tests.
            var multiModificationsP = parameters.GetParam<bool>("Use multi modification");
            multiModificationsP.SetValueFromControl();
            return multiModificationsP.Value;
        }

        /// <summary>
        /// Index 2 maps to LfqMode.Lfq20, which is labelled "LFQ 2.0" in the form.
        /// </summary>
        private static LfqMode GetLfqMode(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // Index 2 exists only with LFQ 2.0. Any index other than 0, 1 or 2 throws.
            switch (lfqParamsP.Value)
            {
                case 0:
                    return LfqMode.None;
                case 1:
                    return LfqMode.Lfq;
                case 2:
                    return LfqMode.Lfq20;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static LfqNormType GetLfqNormType(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // With LFQ off, the stored norm type is Classic, not None.
            if (lfqParamsP.Value == 0) return LfqNormType.Classic;
            // GetSubParameters picks the chosen LFQ mode's set. Both LFQ modes include
            // "Normalization type".
            var lfqNormTypeP = lfqParamsP.GetSubParameters().GetParamWithSubParams<int>("Normalization type");
            // Indices 0 to 2 map in order: None, Classic, Cluster. Any other index throws.
            switch (lfqNormTypeP.Value)
            {
                case 0:
                    return LfqNormType.None;
                case 1:
                    return LfqNormType.Classic;
                case 2:
                    return LfqNormType.Cluster;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// With LFQ off or a norm type other than Cluster, the default is 80, the same as the
        /// control's default.
        /// </summary>
        private static int GetLfqNormClusterSize(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // With LFQ off, there is no norm-type chooser under index 0, so the default is
            // returned before any lookup.
            if (lfqParamsP.Value == 0) return 80;
            var lfqNormTypeP = lfqParamsP.GetSubParameters().GetParamWithSubParams<int>("Normalization type");
            if (lfqNormTypeP.Value != 2) return 80;
            var lfqNormClusterSizeP = lfqNormTypeP.GetSubParameters().GetParam<int>("Cluster size");
            return lfqNormClusterSizeP.Value2;
        }

        private static int GetLfqMinNumberOfNeighbors(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // 3 and 6 are the defaults of the Fast LFQ sub-controls, so the off states report the
            // same numbers the controls start with.
            if (lfqParamsP.Value == 0) return 3;
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            fastLfqP.SetValueFromControl();
            if (!fastLfqP.Value) return 3;
            var lfqMinNumberOfNeighborsP = fastLfqP.GetSubParameters().GetParam<int>("LFQ min. number of neighbors");
            return lfqMinNumberOfNeighborsP.Value2;
        }

        private static int GetLfqAverageNumberOfNeighbors(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            if (lfqParamsP.Value == 0) return 6;
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            fastLfqP.SetValueFromControl();
            if (!fastLfqP.Value) return 6;
            var lfqAverageNumberOfNeighborsP = fastLfqP.GetSubParameters().GetParam<int>("LFQ average number of neighbors");
            return lfqAverageNumberOfNeighborsP.Value2;
        }

        private static int GetLfqMaxFeatures(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // 100000 is reported both when LFQ is off and when restriction is off. The control's
            // own default is 1000.
            if (lfqParamsP.Value == 0) return 100000;
            var restrictFeaturesP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Restrict features");
            restrictFeaturesP.SetValueFromControl();
            if (!restrictFeaturesP.Value) return 100000;
            var lfqMaxFeaturesP = restrictFeaturesP.GetSubParameters().GetParam<int>("LFQ max. number of features");
            return lfqMaxFeaturesP.Value2;
        }

        private static bool GetLfqRestrictFeatures(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // false when LFQ is off, which matches the unchecked default of the "Restrict
            // features" box.
            if (lfqParamsP.Value == 0) return false;
            var restrictFeaturesP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Restrict features");
            restrictFeaturesP.SetValueFromControl();
            return restrictFeaturesP.Value;
        }

        private static bool GetFastLfq(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // LFQ off reports true, the same as the Fast LFQ box's default.
            if (lfqParamsP.Value == 0) return true;
            var fastLfqP = lfqParamsP.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            return fastLfqP.Value2;
        }

        /// <summary>
        /// Only classic mode (index 1) has the control. Every other mode gives the default of 2.
        /// </summary>
        private static int GetLfqMinRatioCount(Parameters parameters)
        {
            var lfqParamsP = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqParamsP.SetValueFromControl();
            // Any mode other than classic, including LFQ 2.0, gives 2, which is the control's
            // default.
            if (!(lfqParamsP.Value == 1)) return 2;
            var minLfqRatioCountP = lfqParamsP.GetSubParameters().GetParam<int>("LFQ min. ratio count");
            return minLfqRatioCountP.Value2;
        }

        /// <summary>
        /// Unchecked gives Specific. The enzymes are then empty, and the setter is skipped when
        /// reloading.
        /// </summary>
        private static EnzymeMode GetEnzymeModeFirstSearch(Parameters parameters)
        {
            var firstSearchEnzymeP = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            firstSearchEnzymeP.SetValueFromControl();
            // Returns Specific when the separate-enzyme box is off.
            if (!firstSearchEnzymeP.Value) return EnzymeMode.Specific;
            var enzymeP = firstSearchEnzymeP.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            enzymeP.SetValueFromControl();
            switch (enzymeP.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.SemispecificFreeNterminus;
                case 2:
                    return EnzymeMode.SemispecificFreeCterminus;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                case 5:
                    return EnzymeMode.None;
                default:
                    throw new Exception("Never get here");
            }
        }

        private static string[] GetEnzymesFirstSearch(Parameters parameters)
        {
            var firstSearchEnzymeP = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            firstSearchEnzymeP.SetValueFromControl();
            if (!firstSearchEnzymeP.Value) return new string[0];
            var enzymeP = firstSearchEnzymeP.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            enzymeP.SetValueFromControl();
            // Indices 4 and up have no enzyme chooser.
            if (enzymeP.Value >= 4) return new string[0];
            var enzymesP = enzymeP.GetSubParameters().GetParam<int[]>("Enzyme");
            enzymesP.SetValueFromControl();
            // Uses the same ';' split as the main enzyme list. An empty selection gives an empty
            // array.
            return enzymesP.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] GetEnzymes(Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            enzymeP.SetValueFromControl();
            // Indices 4 (Unspecific) and 5 (No digestion) give no enzymes. Indices 0 to 3 read the
            // enzyme chooser.
            if (enzymeP.Value >= 4) return new string[0];
            var enzymesP = enzymeP.GetSubParameters().GetParam<int[]>("Enzyme");
            enzymesP.SetValueFromControl();
            return enzymesP.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static EnzymeMode GetEnzymeMode(Parameters parameters)
        {
            var enzymeP = parameters.GetParamWithSubParams<int>("Digestion mode");
            enzymeP.SetValueFromControl();
            // Uses the same six-position mapping as SetEnzymeMode. Any other index throws.
            switch (enzymeP.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.SemispecificFreeNterminus;
                case 2:
                    return EnzymeMode.SemispecificFreeCterminus;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                case 5:
                    return EnzymeMode.None;
                default:
                    throw new Exception("Never get here");
            }
        }

        private static string[][] GetAdditionalModificationsProteinList(Parameters parameters)
        {
            var additionalModificationsP = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            additionalModificationsP.SetValueFromControl();
            if (additionalModificationsP.Value)
            {
                var proteinsP = additionalModificationsP.GetSubParameters().GetParam<string[]>("Special proteins");
                proteinsP.SetValueFromControl();
                // Wrapped as a one-element outer array, which
                // SetAdditionalModificationsProteinList reads back as value[0].
                return new[] { proteinsP.Value };
            }
            // An empty outer array is returned when the box is off.
            return new string[0][];
        }

        /// <summary>
        /// The modifications preselected as multi modifications. Names that are not in mods add no
        /// index.
        /// </summary>
        public static int[] GetSelectedMultiMods(string[] mods)
        {
            // Each lookup appends whatever indices GetSelectIndices returns for that name, in the
            // order of the calls below.
            List<int> tmp = new List<int>();
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Deamidation (NQ)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Carbamyl (N-term)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Glu->pyro-Glu"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Gln->pyro-Glu"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Delta:H(2)C(2) (N-term)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Amidated (Protein C-term)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Acetyl (K)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Methyl (KR)"));
            tmp.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Dimethyl (K)"));
            return tmp.ToArray();
        }

        /// <summary>
        /// Compares each lower-cased name with trypsinP as given, so trypsinP must already be lower
        /// case. With no match it returns 0, the first enzyme.
        /// </summary>
        internal static int GetSelectedEnzyme(IList<string> enzymes, string trypsinP)
        {
            // A linear scan in table order. The first match wins, so a duplicate name resolves to
            // its earlier position.
            for (int i = 0; i < enzymes.Count; i++)
            {
                // ToLower uses the current culture. The name passed in from GetGroupParameters,
                // "trypsin/p", is already lower case.
                if (enzymes[i].ToLower().Equals(trypsinP))
                {
                    return i;
                }
            }
            // 0 is also returned for an empty enzyme list.
            return 0;
        }
    }
}
