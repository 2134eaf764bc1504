/*
 * Builds the global parameter tree for a peptide identification and quantification workflow, and
 * copies values between that tree and a DorleRaParams settings object in both directions.
 * GetGlobalParameters creates the groups with their help texts and defaults, and AddMassAnalyzers
 * and AddFragmentationMethods add one block of settings per analyzer and per fragmentation type.
 * SetParametersInGui pushes stored settings into the tree, and UpdateParameters reads them back.
 * Both lean on paired Set/Get helpers for nested sub-parameters. Every side finds parameters by
 * their exact display-name strings, so a name changed in one place must be changed everywhere it
 * is looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Search;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;
using MsLib.Analyzer;
using MsLib.Data.Protein;
using MsLib.Fragment;
using Utils;
using Tables = BaseLibS.Mol.Tables;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    /// <summary>
    /// Holds no state of its own. Every method works only on the Parameters tree or the
    /// DorleRaParams object passed in, plus static lists such as MsmsMassAnalyzer.AllMassAnalyzers,
    /// FragmentationType.AllTypes, TaxonomyRanks.mainRankStrings and the modification table.
    /// </summary>
    public static class WorkflowModelGlobalParams
    {
        /// <summary>
        /// Creates a fresh tree on each call and adds groups in a fixed order: Sequences,
        /// Identification, Protein quantification, Label free quantification, Tables, Folder
        /// locations, MS/MS analyzer, MS/MS fragmentation, Advanced. Most build-dependent entries
        /// are still created in public builds and only get Visible set to false, so name lookups in
        /// SetParametersInGui and UpdateParameters still find them. Three build-dependent parts
        /// differ in the tree itself: the 'Reward' decoy choice, the 'Codons' variation choice and
        /// the 'Define subset' sub-parameter. The code that reads these checks BuildType or uses
        /// fixed index maps.
        /// </summary>
        public static Parameters GetGlobalParameters()
        {
            // This array is the choice list for two multi-choice parameters: the modifications
            // kept for protein quantification and the modifications for mass difference search.
            // The integer selections stored in those parameters are positions in this array.
            string[] nonlabelModifications = Tables.GetNonlabelModifications();
            // Default selection for the quantification modification filter. For example, if
            // "Oxidation (M)" sits at position 4 and "Acetyl (Protein N-term)" at position 0, the
            // result is [4, 0], with oxidation first. A name missing from the table contributes
            // nothing, so the default can be shorter than two entries.
            int[] selectedVarMods = GetSelectedVarMods(nonlabelModifications);

            var parameters = new Parameters();
            // The Sequences group holds the fasta inputs, the contaminant switch, peptide length
            // and mass limits, and the variation mode chooser built by GetMutationModeParam. Each
            // fasta table is converted to and from DorleRaParams through
            // FastaFileInfo.AdaptFastaFiles.
            parameters.AddParameterGroup(new Parameter[]
                {
                    new FastaFilesParam("Fasta files")
                    {
                        // Both variation data and modifications columns depend on the build flag
                        // here. HasVariationData is fixed to true for this table, while
                        // HasModifications is enabled only outside public builds.
                        Help = "Protein sequences that are digested in silico and that are then used in the andromeda "
                            + "search.",
                        HasVariationData = true, 
                        HasModifications = !BuildType.publicVersion
                    },
                    new BoolParam("Include contaminants", true)
                    {
                        Help =
                            "When checked protein sequences from a contaminant list are automatically added to the list"
                            + " of proteins for the in-silico digestion. The sequences of contaminant proteins can be "
                            + "found in the file conf/contaminants.fasta in the folder containing the DorleRa "
                            + "executables."
                    },
                    new IntParam("Min. peptide length", 7)
                    {
                        Help =
                            "Set here the minimal peptide length. Peptides shorter than this value will not be reported"
                            + " nor be considered during protein identification and quantification. Short peptides are "
                            + "usually not unique in the protein database and therefore not statistically informative."
                    },
                    new DoubleParam("Max. peptide mass [Da]", 4600)
                    {
                        Help =
                            "Peptides that are heavier than this mass will be discarded in the Andromeda search."
                    },
                    new IntParam("Min. peptide length for unspecific search", 8)
                    {
                        Help =
                            "During unspecific searches peptides that have fewer amino acids than this value will be "
                            + "discarded. This applies also to semi-specific (e.g. semi tryptic) searches."
                    },
                    new IntParam("Max. peptide length for unspecific search", 25)
                    {
                        Help =
                            "During unspecific searches peptides that have more amino acids than this value will be "
                            + "discarded. This applies also to semi-specific (e.g. semi tryptic) searches."
                    },
                    GetMutationModeParam(),
                    new FastaFilesParam("Proteogenomics fasta files")
                    {
                        Help = "",
                        Visible =
                            BuildType.publicVersion,
                        HasVariationData = !BuildType.publicVersion,
                        HasModifications = !BuildType.publicVersion
                    }
                }, "Sequences");

            // Identification group
            var identParams = new List<Parameter>();
            // This is the only entry of identParams. The list becomes the sub-parameters of
            // "De-novo sequencing", so GetDeNovoVarMods and SetDeNovoVarMods reach this switch
            // through that parent and never at the top level.
            identParams.Add(new BoolParam("Include variable modifications", true)
            {
                Visible = !BuildType.publicVersion
            });

            // Collects the whole Identification group in display order. Each entry is later looked
            // up by its name, so the order here affects only the layout, not the lookups.
            var lfdrParams = new List<Parameter>();
            // Mapped to DorleRaParams.peptideFdr, not to a field named after PSMs.
            // SetParametersInGui writes that field into this parameter, and UpdateParameters
            // writes it back.
            lfdrParams.Add(
                new DoubleParam("PSM FDR", 0.01)
                    {
                        Help =
                            "Specify here the desired false discovery rate at the peptide spectrum match level. "
                            + "It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."
                    });
            // Mapped to proteinFdr in both directions. The default of 0.01 means 1% as stated in
            // the help text.
            lfdrParams.Add(
                new DoubleParam("Protein FDR", 0.01)
                    {
                        Help =
                            "Specify here the desired false discovery rate at the protein level. It is determined by "
                            + "the target-decoy approach. A value of 0.01 stands for 1% FDR."
                    });
            // Although the label says decoy fraction, the value is stored in
            // DorleRaParams.siteFdr.
            lfdrParams.Add(
                new DoubleParam("Site decoy fraction", 0.01)
                    {
                        Help =
                            "A filtering for a specified fraction of decoy hits can also be applied on the level of "
                            + "modification site tables."
                    });
            // The three minimum-count parameters map as follows: "Min. peptides" to minPeptides,
            // "Min. razor + unique peptides" to minRazorPeptides, and "Min. unique peptides" to
            // minUniquePeptides. The defaults are 1, 1 and 0, so by default a protein group needs
            // one razor or unique peptide and no strictly unique one.
            lfdrParams.Add(
                new IntParam("Min. peptides", 1)
                    {
                        Help =
                            "The minimum number of total peptides a protein group should have to be considered as "
                            + "identified and reported in the final table."
                    });
            // Stored as minRazorPeptides, even though the label counts razor plus unique peptides.
            lfdrParams.Add(
                new IntParam("Min. razor + unique peptides", 1)
                    {
                        Help =
                            "The minimum number of razor + unique peptides a protein group should have to be "
                            + "considered as identified and reported in the final table."
                    });
            // A default of 0 imposes no unique-peptide requirement.
            lfdrParams.Add(
                new IntParam("Min. unique peptides", 0)
                    {
                        Help =
                            "The minimum number of unique peptides a protein group should have to be considered as "
                            + "identified and reported in the final table."
                    });
            // The four score thresholds map to minScoreUnmodifiedPeptides,
            // minScoreModifiedPeptides, minDeltaScoreUnmodifiedPeptides and
            // minDeltaScoreModifiedPeptides. Their defaults are 0, 40, 0 and 6, so only modified
            // peptides are filtered beyond the FDR by default.
            lfdrParams.Add(
                new DoubleParam("Min. score for unmodified peptides", 0)
                    {
                        Help =
                            "Minimum Andromeda score for accepting an MS/MS identification for unmodified peptides. "
                            + "The recommended value is 0, corresponding to no additional filtering in addition to "
                            + "imposing the desired FDR."
                    });
            // The default of 40 applies only to modified peptides. The unmodified threshold above
            // stays at 0.
            lfdrParams.Add(
                new DoubleParam("Min. score for modified peptides", 40)
                    {
                        Help =
                            "Minimum Andromeda score for accepting an MS/MS identification for modified peptides. The"
                            + " default value is 40. This filtering is in addition to imposing the desired FDR on "
                            + "PSMs."
                    });
            lfdrParams.Add(
                new DoubleParam("Min. delta score for unmodified peptides", 0)
                    {
                        Help =
                            "Minimum Andromeda delta score for accepting an MS/MS identification for unmodified "
                            + "peptides. The recommended value is 0, corresponding to no additional filtering in "
                            + "addition to imposing the desired FDR."
                    });
            lfdrParams.Add(
                new DoubleParam("Min. delta score for modified peptides", 6)
                    {
                        Help =
                            "Minimum Andromeda delta score for accepting an MS/MS identification for modified "
                            + "peptides. The recommended value is 6. This filtering is in addition to imposing the "
                            + "desired FDR on PSMs."
                    });
            // Has no help text. Copied to and from mainSearchMaxCombinations as a plain integer
            // with a default of 200.
            lfdrParams.Add(new IntParam("Main search max. combinations", 200));
            // Stored as useDeltaScore. It is off by default, so FDR estimation uses the plain
            // score unless this is checked.
            lfdrParams.Add(
                new BoolParam("Base FDR calculations on delta score", false)
                    {
                        Help =
                            "If checked, all FDR calculations will use the delta score as input. The delta score is "
                            + "the score difference between the highest scoring PSM and the next best scoring PSM "
                            + "with a different amino acid sequence."
                    });
            // Stored as razorProteinFdr and on by default.
            lfdrParams.Add(
                new BoolParam("Razor protein FDR", true)
                    {
                        Help =
                            "If true, every peptide will be used only once in the protein identification process, in a razor"
                            + " peptide fashion."
                    });
            // The Level choice starts at position 7 of TaxonomyRanks.mainRankStrings.
            // GetTaxonomyLevel turns the chosen position into its rank string, and
            // SetTaxonomyLevel selects it again by that string. When the box is unchecked, the
            // stored level falls back to "Species".
            lfdrParams.Add(
                new BoolWithSubParams("Split protein groups by taxonomy ID", false)
                    {
                        Help =
                            "If checked, protein groups are forced to contain each only proteins with the same "
                            + "taxonomy id. 'Invalid' taxonomy identifiers are treated as a separate ID. Taxonomy "
                            + "IDs are specified through the database configuration in the 'Andromeda configuration "
                            + "tab.",
                        SubParamsTrue =
                            new Parameters(
                            new SingleChoiceParam("Level", 7)
                                {
                                    Values = TaxonomyRanks.mainRankStrings
                                }),
                        Visible = true,
                    });
            // Hidden in public builds, but still present, so psmFdrCrosslink is copied in both
            // directions in every build.
            lfdrParams.Add(
                new DoubleParam(
                    "PSM FDR Crosslink", 0.01)
                    {
                        Visible =
                            !BuildType.publicVersion,
                        Help =
                            "Specify here the desired false discovery rate at the cross linked peptides-to-spectrum "
                            + "match level for protein cross links.It is determined by the target-decoy approach. "
                            + "A value of 0.01 stands for 1% FDR."
                    });
            // Stored as secondPeptide and on by default.
            lfdrParams.Add(
                new BoolParam("Second peptides", true)
                    {
                        Help =
                            "If checked DorleRa will try to identify co-fragmented peptides in all MS/MS spectra as "
                            + "described in the Andromeda paper."
                    });

            // These become the sub-parameters of "Match between runs". Five getters and five
            // setters below each fetch that parent again and touch these entries only while it is
            // checked. The defaults are a 0.7 min match window, 0.05 for ion mobility matching, a
            // 20 min alignment window and 1.0 for ion mobility alignment.
            var mbrWindow = new List<Parameter>(
                new Parameter[]
                    {
                        new DoubleParam("Match time window [min]", 0.7)
                            {
                                // The units in square brackets are part of the lookup names used
                                // by GetMatchingTimeWindow and SetMatchingTimeWindow, so a change
                                // to the label text must be made in those helpers too.
                                Help = "The time window that is used in 'Match between runs' for the transfer of "
                                           + "identifications."
                            },
                        new DoubleParam("Match ion mobility window [indices]", 0.05)
                            {
                                Help = "The ion mobility window that is used in 'Match between runs' for the transfer of "
                                 + "identifications."
                            },                        
                        new DoubleParam("Alignment time window [min]", 20)
                            {
                                Help = "The time window that is used in retention time alignment to search for the best "
                                           + "alignment function."
                            },
                        new DoubleParam("Alignment ion mobility window [indices]", 1.0)
                            {
                                Help = "The ion mobility window that is used in ion mobility alignment to search for the "
                                 + "best alignment function."
                            },
                        new BoolParam("Match unidentified features")
                            {
                                Help =
                                    "Also unidentified peptide features will be matched between runs. Their "
                                    + "expression profiles over multiple samples are written into the table called "
                                    + "'matchedFeatures.txt'."
                            },
                        new BoolParam("Match between runs FDR")
                            {
                                Visible = !BuildType.publicVersion
                            },
                    });

            // When this box is unchecked, UpdateParameters stores 0 for all four windows and false
            // for unidentified-feature matching and for its FDR flag, whatever values the hidden
            // sub-parameters still hold.
            lfdrParams.Add(
                new BoolWithSubParams("Match between runs")
                    {
                        Help =
                            "Identifications are transferred to non-sequenced or non-identified MS features in other "
                            + "LC-MS runs.",
                        ParamNameWidth = 145,
                        TotalWidth = 731,
                        SubParamsTrue = new Parameters(mbrWindow.ToArray())
                    });

            // Three nested levels. The first holds FDR and mass bin size plus a between-runs
            // switch. That switch, when true, holds two scope flags and a "Restrict fraction
            // difference" switch, which in turn holds an integer. SetDependentPeptides and
            // GetDependentPeptides walk this nesting level by level, and a level is entered only
            // when its parent switch is true.
            lfdrParams.Add(new BoolWithSubParams("Dependent peptides")
            {
                Help = "Unbiased search for modified peptides that are derived from an already identified peptide.",
                ParamNameWidth = 145,
                TotalWidth = 731,
                SubParamsTrue = new Parameters(
                    new Parameter[]
                    {
                        new DoubleParam("FDR", 0.01)
                        {
                            // Stored as dependentPeptideFdr. It is separate from the PSM and
                            // protein FDR values of the Identification group.
                            Help = "False discovery rate for dependent peptides."
                        },
                        new DoubleParam("Mass bin size [Da]", 0.0065)
                        {
                            Help = "Mass tolerance which is used to combine two modifications as being equal."
                        },
                        new BoolWithSubParams("Dependent peptide match between runs", false)
                        {
                            Visible = !BuildType.publicVersion,
                            SubParamsFalse = new Parameters(),
                            SubParamsTrue = new Parameters(
                                new BoolParam("Only within experiment"),
                                new BoolParam("Only within parameter group"),
                                new BoolWithSubParams("Restrict fraction difference")
                                {
                                    SubParamsTrue = new Parameters(new IntParam("Fraction difference", 1))
                                })
                        }
                    })
            });

            // Hidden in public builds. Its only sub-parameter is the variable-modification switch
            // from identParams, and GetDeNovoVarMods returns true when this box is off.
            lfdrParams.Add(new BoolWithSubParams("De-novo sequencing")
                                {
                                    Visible = !BuildType.publicVersion,
                                    SubParamsTrue = new Parameters(identParams.ToArray())
                                });

            // Hidden in public builds. SetParametersInGui and UpdateParameters copy this parameter
            // and its retrain flag only outside public builds.
            lfdrParams.Add(
                new BoolWithSubParams("Intensity prediction")
                    {
                        Help = "Use predicted intensities for the scoring",
                        Visible = !BuildType.publicVersion,
                        SubParamsTrue = new Parameters(
                            new BoolParam("Re-train intensity prediction model", false)
                                {
                                    Help =
                                        "Re-train the wiNNer intensity prediction model based on your experimental data sets.",
                                    Visible = !BuildType.publicVersion
                                })
                    });

            // Adds the finished Identification list. Entries added to lfdrParams after this line
            // would not appear in the tree.
            parameters.AddParameterGroup(lfdrParams.ToArray(), "Identification");

            // The Protein quantification group holds the ratio count, the peptide choice, the
            // modification filter with its counterpart switch, ratio estimation and an optional
            // custom quantification file.
            parameters.AddParameterGroup(
                new Parameter[]
                    {
                        new IntParam("Label min. ratio count", 2)
                            {
                                // Stored as minRatioCount. The default of 2 means that a protein
                                // with fewer than two quantified labeled pairs gets no ratio.
                                Help =
                                    "Select here the minimum ratio count for label-based protein quantification. For a"
                                    + " protein with a lower number of quantified labeled peptide pairs/triplets no "
                                    + "ratio will be reported. In case an experimental design is used this criterion "
                                    + "is applied to each experiment separately."
                            },
                        new SingleChoiceParam("Peptides for quantification")
                            {
                                Values = new [] { "All", "Unique + razor", "Unique" },
                                Value = 1,
                                Help =
                                    "Specify how the protein ratios will be calculated. When 'Use all peptides' is "
                                    + "selected, the quantification is done on all peptides. With 'Use unique peptides'"
                                    + ", only the peptides unique for that specific protein group are used for "
                                    + "quantification. The 'use unique and razor peptides' mode calculates protein "
                                    + "ratios from unique and razor peptides. Razor peptides are non-unique peptides "
                                    + "assigned to the protein group with the most other peptides (Occam's razor "
                                    + "principle)."
                            },
                        new BoolWithSubParams("Use only unmodified peptides and...", true)
                            {
                                Help =
                                    "Indicate here which kind of peptides should be used for protein quantification. "
                                    + "If unchecked, all peptides are used irrespective of their modification state, "
                                    + "If checked, all unmodified peptides are used plus"
                                    + " those peptides that have only the modifications specified in the field below.",
                                ParamNameWidth = 210,
                                TotalWidth = 731,
                                SubParamsTrue = new Parameters(
                                    new Parameter[]
                                        {
                                            new MultiChoiceParam("Modifications used in protein quantification")
                                                {
                                                    // Starts with the positions from GetSelectedVarMods.
                                                    // The parameter stores positions in
                                                    // nonlabelModifications, while
                                                    // DorleRaParams.restrictMods stores names.
                                                    // SetRestrictMods and GetRestrictMods translate
                                                    // between the two through the ';'-separated
                                                    // StringValue.
                                                    Value = selectedVarMods,
                                                    Values = nonlabelModifications,
                                                    Help =
                                                        "Peptides containing only these modifications will be used "
                                                        + "for the quantification of proteins in addition to "
                                                        + "unmodified peptides. This includes ratio and intensity "
                                                        + "calculations including iBAQ."
                                                },
                                            new BoolParam("Discard unmodified counterpart peptides")
                                                {
                                                    Value = true,
                                                    Help =
                                                        "If selected, also unmodified peptides will be discarded for "
                                                        + "which a modified counterpart has been identified with a "
                                                        + "modification that is not specified in the field above."
                                                }
                                        })
                            },
                        new BoolParam("Advanced ratio estimation", true),
                        new BoolWithSubParams("Custom protein quantification")
                            {
                                SubParamsTrue = new Parameters(new FileParam("File")),
                                ParamNameWidth = 210,
                                TotalWidth = 731,
                                Visible = !BuildType.publicVersion
                            }
                    },
                "Protein quantification");

            // The Label free quantification group. Each entry maps to an lfq-prefixed or similarly
            // named field, except that iBAQ has a nested "Log fit" flag read by GetIbaqLogFit.
            parameters.AddParameterGroup(
                new Parameter[]
                    {
                        new BoolParam("Separate LFQ in parameter groups", false)
                            {
                                // Stored as separateLfq. Off by default, so all parameter groups
                                // are normalized together unless this is checked.
                                Help =
                                    "The MaxLFQ algorithm will be applied independently to samples in different "
                                    + "parameter groups."
                            },
                        new BoolParam("Stabilize large LFQ ratios", true)
                            {
                                Help =
                                    "Large protein ratios will get an admixture of the total protein intensity ratio as"
                                    + " described in the MaxLFQ paper."
                            },
                        new IntParam("Top N peptides", 0)
                            {
                                Help =
                                    "Maximum number of peptides used for quantification of a protein."
                            },
                        new BoolParam("Require MS/MS for LFQ comparisons", true)
                            {
                                Help =
                                    "If selected it is required for each pair-wise peptide intensity comparison that at "
                                    + "least one of the two peptides has been identified by MS/MS."
                            },
                        new BoolWithSubParams("iBAQ", false)
                            {
                                ParamNameWidth = 100,
                                TotalWidth = 731,
                                Help =
                                    "Simple method for calculating absolute protein abundances. These are normalized in"
                                    + " order to be proportional to copy number and not to protein mass.",
                                SubParamsTrue = new Parameters(new Parameter[] { new BoolParam("Log fit", true) })
                            },
                        new BoolParam("Advanced site intensities", true),
                        new BoolParam("Top3", false)
                            {
                                Visible = DorleRaConstants.hasLfq20
                            },
                        new BoolParam("AVALON")
                            {
                                Visible = !BuildType.publicVersion
                            }
                    },
                "Label free quantification");

            // Tables group
            var writeTables = new List<Parameter>();

            // Each Tables flag is copied one-to-one with a matching writeXxx field of
            // DorleRaParams in both directions. Adding a flag needs a line in SetParametersInGui
            // and a line in UpdateParameters with the identical name.
            writeTables.Add(
                new BoolParam("Write msScans table", false)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write msmsScans table", true)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write ms3Scans table", true)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write allPeptides table", true)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write mzRange table", true)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write mzTab", false)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write DIA fragments table", false)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write pasefMsmsScans table", true)
                    {
                        Help = ""
                    });
            writeTables.Add(
                new BoolParam("Write accumulatedPasefMsmsScans table", false)
                    {
                        Help = "",
                        Visible = !BuildType.publicVersion
                    });
            writeTables.Add(
                new BoolParam("Verbose table column headers")
                {
                    Visible = !BuildType.publicVersion
                });

            // Only the table flags go into this group. "Verbose table column headers" is among
            // them, although it is hidden in public builds.
            parameters.AddParameterGroup(writeTables.ToArray(), "Tables");

            // Folder locations
            parameters.AddParameterGroup(
                new Parameter[]
                    {
                        new FolderParam("Combined folder location")
                            {
                                // Stored as fixedCombinedFolder. An empty value leaves the default
                                // location in effect, as the help text describes.
                                Help =
                                    "Usually the 'combined' folder is created in of the folder in which the raw files"
                                    + " are located. This default behaviourcan be overridden by specifying a combined "
                                    + "folder location here."
                            },
                        new FolderParam("Fixed andromeda index folder")
                            {
                                Help =
                                    "The index files for the Andromeda search are by default generated in a folder "
                                    + "named 'search' within the 'combined' folder. If you specify a folder here then "
                                    + "it will be used for storing these indices. This can be used to generate index "
                                    + "files only once and share them between multiple projects."
                            }
                    },
                "Folder locations");

            // Mass analyzers
            AddMassAnalyzers(parameters);

            // Fragmentation methods
            AddFragmentationMethods(parameters);

            // Advanced
            var decoy = new List<string>() {"Revert", "Randomize"};
            // The order of the choices must stay revert, randomize, reward. SetRandomize maps
            // those strings to 0, 1 and 2, and UpdateParameters maps the chosen position back
            // through an array in that same order. For example, position 1 becomes "randomize".
            if (!BuildType.publicVersion)
            {
                decoy.Add("Reward");
            }
            // The Advanced group holds decoy and occupancy choices, mutation and proteogenomic
            // evaluation flags, the mass difference search, diagnostics, cache sizes and
            // reporter-ion settings. Many entries are hidden in public builds but still take part
            // in the copying.
            parameters.AddParameterGroup(
                new Parameter[]
                    {
                        new BoolParam("Calculate peak properties")
                            {
                                Help =
                                    "If checked, several quantities characterizing peaks and isotope patterns are "
                                    + "calculated. This may lead to a substantial increase in computation time."
                            },
                        new SingleChoiceParam("Decoy mode", 0)
                            {
                                Help =
                                    "The decoy sequences can be generated by reversing or randomizing the original "
                                    + "protein sequences. Reversing is recommended.",
                                Values = decoy.ToArray()
                            },
                        new SingleChoiceParam("Use for occupancies")
                            {
                                Help =
                                    "Specify here whether the normalized or the unnormalized ratios should be used for "
                                    + "the calculation of labeling based site occupancies.",
                                Values = new [] { "Normalized ratios", "Non-normalized ratios" }
                                
                            },
                        new BoolParam("Epsilon score for mutations", true),
                        new BoolParam("Evaluate variant peptides separately", true),
                        new BoolParam("Evaluate proteogenomic peptides separately", true)
                             { 
                                 Visible = !BuildType.publicVersion
                             },
                        new BoolWithSubParams("Mass difference search")
                            {
                                Help =
                                    "Looks for unidentified MS1 features that could be modified peptides of an "
                                    + "identified base peptide only based on the mass difference. There is no "
                                    + "statistical significance or FDR involved in this procedure. Results will be "
                                    + "shown in the 'allPeptides.txt' table.",
                                ParamNameWidth = 100,
                                TotalWidth = 731,
                                Visible = !BuildType.publicVersion,
                                SubParamsTrue = new Parameters(
                                    new Parameter[]
                                        {
                                            new MultiChoiceParam("Modifications")
                                                {
                                                    // Uses the same modification list as the
                                                    // quantification filter but with no preselection.
                                                    // GetMassDifferenceMods returns the selected names
                                                    // only while "Mass difference search" is checked,
                                                    // and an empty array otherwise.
                                                    Help = "Modifications to look for.",
                                                    Values = nonlabelModifications
                                                }
                                        })
                            },
                        new BoolParam("RT shift")
                            {
                                Visible = !BuildType.publicVersion
                            },
                        new SingleChoiceParam("Composition prediction")
                            {
                                Values = new[] { "None", "Train", "Predict" },
                                Visible = !BuildType.publicVersion
                            },
                        new BoolParam("Show centroid mass differences")
                            {
                                Visible = !BuildType.publicVersion
                            },
                        new BoolParam("Show isotope mass differences")
                            {
                                Visible = !BuildType.publicVersion
                            },
                        new FastaFilesParam("Separate fasta file for first search")
                            {
                                Help =
                                    "In cases that an exceedingly large protein sequence database is used, "
                                    + "one can specify here a smaller protein set that is solely used in the first "
                                    + "search whose results are only used for mass recalibration.",
                                HasVariationData = !BuildType.publicVersion,
                                HasModifications = !BuildType.publicVersion
                            },                        
                        new BoolParam("Disable MD5")
                            {
                                Help =
                                    "By default DorleRa calculates an MD5 checksum on the fasta files to find out if "
                                    + "they were edited since the indices for the Andromeda search were generated. For"
                                    + " very large fasta files the calculation of the checksum can take very long. "
                                    + "Hence it is advisable to disable the MD5 calculation for large (e.g. multi "
                                    + "species, proteogenomic) fasta files."
                            },
                        new IntParam("Max mods in site table", 3)
                            {
                                Help =
                                    "Maximal number of modifications for which a separate ratio or intensity column is "
                                    + "created in the site tables."
                            },
                        new IntParam("Andromeda cache size", 350000),
                        new BoolParam("Cache bin inds", true)
                            {
                                Visible = !BuildType.publicVersion
                            },
                        // MS2 Reporters
                        new BoolParam("Use series reporters", false)
                            {
                                Visible = true
                            },
                        new DoubleParam("MS2 precursor mass shift", 0)
                            {
                                Visible = true
                            },
                        new DoubleParam("Complementary ion ppm", 20)
                            {
                                Visible = true
                            },
                        new BoolParam("ETD include b", false)
                            {
                                Visible = !BuildType.publicVersion
                            },
                        new BoolParam("Independent enzymes", false)
                            {
                                Visible = !BuildType.publicVersion
                            },
                        new BoolParam("Use .NET Core", true)
                            {
                                Help = "Use .NET Core for performing sub-tasks instead of .NET Framework"
                            },
                        new BoolParam("Profile performance")
                            {
                                Help = "Mystery parameter 2.",
                                Visible = !BuildType.publicVersion
                            },
                        new BoolParam("Isotope calculations", false)
                        {
                            Visible = !BuildType.publicVersion
                        },
                        new FileParam("Write peptide candidates for spectra")
                            {
                                Help =
                                    "Upload file that contains raw file and scan number information for which"
                                    +
                                    " the top n possible peptides are written out as tab delimited file.",
                                Visible = !BuildType.publicVersion
                            },
                        new MultiFileParam("Import intensity predictions")
                            {
                                Help = "Upload tab delimited file that contains predicted intensities for specific spectra.",
                                Visible = !BuildType.publicVersion
                            }
                    }, "Advanced");

            // The caller owns the returned tree. SetParametersInGui and UpdateParameters expect a
            // tree built by this method, because they fetch every parameter by name.
            return parameters;
        }

        /// <summary>
        /// Adds fourteen settings and one empty separator for each MS/MS mass analyzer, which makes
        /// fifteen entries per analyzer. Every name is the analyzer name followed by a fixed
        /// suffix, so an analyzer named "X" gets "X MS/MS match tolerance" and so on.
        /// GetFragmentSpectrumSettings and SetMsmsParams rebuild the same names, so the suffixes
        /// must match in all three places.
        /// </summary>
        private static void AddMassAnalyzers(Parameters parameters)
        {
            var massAnalyzerParams = new List<Parameter>();
            // Analyzers appear in the order of AllMassAnalyzers. Defaults come from each
            // analyzer's own default properties.
            foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                massAnalyzerParams.Add(
                    new DoubleParam(ma.Name + " MS/MS match tolerance", ma.MatchToleranceDefault)
                        {
                            Help = "Mass window that is used for matching peaks to theoretical ion series."
                        });
                // The default unit position comes from MatchToleranceInPpmDefault: true gives 1,
                // which is "ppm", and false gives 0, which is "Da". The order {"Da", "ppm"} must
                // agree with the == 1 test in GetFragmentSpectrumSettings and the ? 1 : 0 in
                // SetMsmsParams.
                massAnalyzerParams.Add(
                    new SingleChoiceParam(
                        ma.Name + " MS/MS match tolerance unit", ma.MatchToleranceInPpmDefault ? 1 : 0)
                        {
                            Values = new[] { "Da", "ppm" },
                            Help = "Mass unit associated with the tolerance."
                        });
                massAnalyzerParams.Add(
                    new DoubleParam(ma.Name + " MS/MS de novo tolerance", ma.DeNovoToleranceDefault)
                        {
                            Help = "Mass window that is used for matching successive de novo peaks."
                        });
                // Same Da/ppm position mapping as the match tolerance unit, driven by
                // DeNovoToleranceInPpmDefault.
                massAnalyzerParams.Add(
                    new SingleChoiceParam(ma.Name + " MS/MS de novo tolerance unit", ma.DeNovoToleranceInPpmDefault ? 1 : 0)
                        {
                            Values = new[] { "Da", "ppm" },
                            Help = "Mass unit associated with the tolerance."
                        });
                massAnalyzerParams.Add(
                    new DoubleParam(ma.Name + " MS/MS deisotoping tolerance", ma.DeisotopeToleranceDefault)
                        {
                            Help = "Mass window that is used for matching isotopic peaks."
                        });
                // Same Da/ppm position mapping again, this time driven by
                // DeisotopeToleranceInPpmDefault.
                massAnalyzerParams.Add(
                    new SingleChoiceParam(
                        ma.Name + " MS/MS deisotoping tolerance unit", ma.DeisotopeToleranceInPpmDefault ? 1 : 0)
                        {
                            Values = new[] { "Da", "ppm" },
                            Help = "Mass unit associated with the tolerance."
                        });
                // Stored as Topx in FragmentSpectrumSettings. Together with the mass window on the
                // next entry, it limits how many peaks each interval keeps.
                massAnalyzerParams.Add(
                    new IntParam(ma.Name + " top peaks per Da interval", ma.TopxDefault)
                        {
                            Help =
                                "Maximal number of peaks used for scoring per 100 Da m/z window. Smaller numbers will be"
                                + " checked as well automatically."
                        });
                massAnalyzerParams.Add(
                    new DoubleParam(ma.Name + " top x mass window [Da]", ma.TopxIntervalDefault)
                        {
                            Help =
                                "Mass window size that is used for the counting of peaks per mass interval in MS/MS"
                                + " spectra as preparation for the Andromeda search."
                        });
                // Each boolean below maps to a FragmentSpectrumSettings property: de-isotoping to
                // Deisotope, higher charges to HigherCharges, water loss to IncludeWater, ammonia
                // loss to IncludeAmmonia, dependent losses to DependentLosses and recalibration to
                // Recalibration.
                massAnalyzerParams.Add(
                    new BoolParam(ma.Name + " de-isotoping", ma.DeisotopeDefault)
                        {
                            Help =
                                "Isotope patterns will be detected prior to scoring. Successfully detected isotope "
                                + "patterns will be removed from the MS/MS spectra and will be added as singly charged"
                                + " monoisotopes."
                        });
                massAnalyzerParams.Add(
                    new BoolParam(ma.Name + " higher charges", ma.HigherChargesDefault)
                        {
                            Help = "Charge 2 fragments will be scored in addition to singly charged fragments."
                        });
                massAnalyzerParams.Add(
                    new BoolParam(ma.Name + " water loss", ma.WaterDefault)
                        {
                            Help =
                                "Check for water losses for fragments containing characteristic amino acids as "
                                + "described in the Andromeda paper."
                        });
                massAnalyzerParams.Add(
                    new BoolParam(ma.Name + " ammonia loss", ma.AmmoniaDefault)
                        {
                            Help =
                                "Check for ammonia losses for fragments containing characteristic amino acids as "
                                + "described in the Andromeda paper."
                        });
                massAnalyzerParams.Add(
                    new BoolParam(ma.Name + " dependent losses", ma.DependentLossesDefault)
                        {
                            Help = "If true, losses will only be scored if their parent peak is found."
                        });
                // Recalibration is the last real setting of the block and has no help text.
                massAnalyzerParams.Add(new BoolParam(ma.Name + " recalibration", ma.RecalibrationDefault));
                // The separator has an empty name and is never read back. It only splits the
                // analyzer blocks from each other.
                massAnalyzerParams.Add(new EmptyParam(""));
            }

            // All analyzer blocks go into one group, so names must stay unique across analyzers.
            // This holds as long as analyzer names differ.
            parameters.AddParameterGroup(massAnalyzerParams.ToArray(), "MS/MS analyzer");
        }

        /// <summary>
        /// Adds seven settings and one empty separator for each fragmentation type, named as the
        /// type name plus a fixed suffix. All of them are hidden in public builds but still
        /// created, because GetFragmentationTypeSettings and SetFragmentationSettings look up every
        /// one by name.
        /// </summary>
        private static void AddFragmentationMethods(Parameters parameters)
        {
            var parameterList = new List<Parameter>();
            foreach (FragmentationType ft in FragmentationType.AllTypes)
            {
                // Maps to Connected. The three score factors that follow map to ConnectedScore0,
                // ConnectedScore1 and ConnectedScore2, in that order of constructor arguments.
                parameterList.Add(
                    new BoolParam(ft.Name + " connected", ft.ConnectedDefault)
                        {
                            Help =
                                "Peaks will be looked for N-terminally as well as C-terminally from matching peaks.",
                                Visible = !BuildType.publicVersion
                        });
                parameterList.Add(
                    new DoubleParam(ft.Name + " connected score0", ft.ConnectedScore0Default)
                        {
                            Help =
                                "Linear factor for the score contribution if either N- or C-terminal peaks are found.",
                                Visible = !BuildType.publicVersion
                        });
                parameterList.Add(
                    new DoubleParam(ft.Name + " connected score1", ft.ConnectedScore1Default)
                        {
                            Help =
                                "Linear factor for the score contribution if at least one N- and at least one C-terminal"
                                + " peaks are found.",
                                Visible = !BuildType.publicVersion
                        });
                parameterList.Add(
                    new DoubleParam(ft.Name + " connected score2", ft.ConnectedScore2Default)
                        {
                            Help =
                                "Linear factor for the score contribution if all N- as well as all C-terminal peaks are "
                                + "found.",
                                Visible = !BuildType.publicVersion
                        });
                // Maps to InternalFragments. Weight and amino acid string follow as
                // InternalFragmentWeight and InternalFragmentAas, and all three have empty help
                // texts.
                parameterList.Add(
                    new BoolParam(ft.Name + " internal fragments", ft.InternalFragmentsDefault)
                        {
                            Help = "",
                            Visible = !BuildType.publicVersion
                        });
                parameterList.Add(
                    new DoubleParam(ft.Name + " internal fragment weight", ft.InternalFragmentWeightDefault)
                        {
                            Help = "",
                            Visible = !BuildType.publicVersion
                        });
                // A free string parameter. Its default comes from InternalFragmentAasDefault and
                // is passed through unchanged in both directions.
                parameterList.Add(
                    new StringParam(ft.Name + " internal fragment aas", ft.InternalFragmentAasDefault)
                        {
                            Help = "",
                            Visible = !BuildType.publicVersion
                        });
                // A separator between fragmentation type blocks. No code reads it back.
                parameterList.Add(new EmptyParam(""));
            }

            // All fragmentation blocks share one group, so each fragmentation type name has to
            // yield distinct parameter names.
            parameters.AddParameterGroup(parameterList.ToArray(), "MS/MS fragmentation");
        }

        /// <summary>
        /// Copies every field of mqpar into the tree built by GetGlobalParameters. The order
        /// matters: a parent switch must be set before the helper that fills its sub-parameters,
        /// because helpers such as SetMatchingTimeWindow, SetIbaqLogFit and SetRestrictMods write
        /// children only when the parent's Value is already true. UpdateControlsFromValue is called
        /// once at the end to refresh all controls.
        /// </summary>
        public static void SetParametersInGui(Parameters param, DorleRaParams mqpar)
        {
            // Set here, well before SetMatchingTimeWindow and the other match-between-runs helpers
            // further down, which fill the window sub-parameters only when this value is true.
            param.GetParamWithSubParams<bool>("Match between runs").Value = mqpar.matchBetweenRuns;
            param.GetParam<bool>("Base FDR calculations on delta score").Value = mqpar.useDeltaScore;
            // Must precede SetTaxonomyLevel, which sets the Level choice only while this box is
            // checked.
            param.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID").Value =
                mqpar.splitProteinGroupsByTaxonomy;
            param.GetParam<bool>("Separate LFQ in parameter groups").Value = mqpar.separateLfq;
            param.GetParam<bool>("Stabilize large LFQ ratios").Value = mqpar.lfqStabilizeLargeRatios;
            param.GetParam<int>("Top N peptides").Value = mqpar.lfqTopNPeptides;
            param.GetParam<bool>("Require MS/MS for LFQ comparisons").Value = mqpar.lfqRequireMsms;
            // Must precede SetIbaqLogFit on the line below the flags, which writes "Log fit" only
            // when iBAQ is checked.
            param.GetParamWithSubParams<bool>("iBAQ").Value = mqpar.ibaq;
            param.GetParam<bool>("Independent enzymes").Value = mqpar.independentEnzymes;
            param.GetParam<bool>("AVALON").Value = mqpar.avalon;
            param.GetParam<bool>("Top3").Value = mqpar.top3;
            SetIbaqLogFit(mqpar.ibaqLogFit, param);

            // Handles the whole nested dependent-peptide subtree, including its own control
            // refreshes, so no separate parent assignment is needed here.
            SetDependentPeptides(param, mqpar);
            // Set before SetDeNovoVarMods, which writes the variable-modification switch only when
            // de novo sequencing is on.
            param.GetParamWithSubParams<bool>("De-novo sequencing").Value = mqpar.deNovoSequencing;
            SetDeNovoVarMods(mqpar.deNovoVarMods, param);

            // Set before SetMassDifferenceMods further down, which fills the modification choice
            // only when this box is checked.
            param.GetParamWithSubParams<bool>("Mass difference search").Value = mqpar.massDifferenceSearch;
            param.GetParam<bool>("Isotope calculations").Value = mqpar.isotopeCalc;

            SetMatchingTimeWindow(mqpar.matchingTimeWindow, param);
            SetMatchingIonMobilityWindow(mqpar.matchingIonMobilityWindow, param);
            SetMatchUnidentifiedFeatures(mqpar.matchUnidentifiedFeatures, param);
            SetAlignmentTimeWindow(mqpar.alignmentTimeWindow, param);
            SetAlignmentIonMobilityWindow(mqpar.alignmentIonMobilityWindow, param);
            SetMassDifferenceMods(mqpar.massDifferenceMods, param);
            SetMatchBetweenRunsFdr(mqpar.matchBetweenRunsFdr, param);

            param.GetParam<string>("Fixed andromeda index folder").Value = mqpar.fixedSearchFolder;
            // FastaFileInfo.AdaptFastaFiles turns the stored fasta entries into the string table
            // the parameter holds. UpdateParameters calls the same method name to convert the
            // table back.
            param.GetParam<string[][]>("Fasta files").Value = FastaFileInfo.AdaptFastaFiles(mqpar.fastaFiles);
            param.GetParam<string[][]>("Proteogenomics fasta files").Value =
                FastaFileInfo.AdaptFastaFiles(mqpar.fastaFilesProteogenomics);
            param.GetParam<string[][]>("Separate fasta file for first search").Value =
                FastaFileInfo.AdaptFastaFiles(mqpar.fastaFilesFirstSearch);
            // Throws if mqpar.decoyMode is null or is not one of revert, randomize or reward,
            // compared case-insensitively.
            SetRandomize(mqpar.decoyMode, param);
            param.GetParam<bool>("Include contaminants").Value = mqpar.includeContaminants;

            param.GetParam<bool>("Advanced site intensities").Value = mqpar.advancedSiteIntensities;
            param.GetParam<bool>("Write msScans table").Value = mqpar.writeMsScansTable;
            param.GetParam<bool>("Write DIA fragments table").Value = mqpar.writeDiaFragmentTable;
            param.GetParam<bool>("Write msmsScans table").Value = mqpar.writeMsmsScansTable;
            param.GetParam<bool>("Write pasefMsmsScans table").Value = mqpar.writePasefMsmsScansTable;
            param.GetParam<bool>("Write accumulatedPasefMsmsScans table").Value =
                mqpar.writeAccumulatedPasefMsmsScansTable;
            param.GetParam<bool>("Write ms3Scans table").Value = mqpar.writeMs3ScansTable;
            param.GetParam<bool>("Write allPeptides table").Value = mqpar.writeAllPeptidesTable;
            param.GetParam<bool>("Write mzRange table").Value = mqpar.writeMzRangeTable;
            param.GetParam<bool>("Write mzTab").Value = mqpar.writeMzTab;

            param.GetParam<string>("Combined folder location").Value = mqpar.fixedCombinedFolder;

            param.GetParam<bool>("Calculate peak properties").Value = mqpar.calcPeakProperties;
            param.GetParam<bool>("Use .NET Core").Value = mqpar.useDotNetCore;
            param.GetParam<bool>("Profile performance").Value = mqpar.profilePerformance;
            param.GetParam<int>("Main search max. combinations").Value = mqpar.mainSearchMaxCombinations;
            param.GetParam<bool>("Advanced ratio estimation").Value = mqpar.advancedRatios;
            param.GetParam<bool>("RT shift").Value = mqpar.rtShift;
            // "PSM FDR" is fed from peptideFdr. UpdateParameters writes it back to the same field.
            param.GetParam<double>("PSM FDR").Value = mqpar.peptideFdr;
            param.GetParam<double>("PSM FDR Crosslink").Value = mqpar.psmFdrCrosslink;
            param.GetParam<double>("Protein FDR").Value = mqpar.proteinFdr;
            param.GetParam<double>("Site decoy fraction").Value = mqpar.siteFdr;
            param.GetParam<bool>("Evaluate variant peptides separately").Value = mqpar.mutatedPeptidesSeparately;
            param.GetParam<bool>("Evaluate proteogenomic peptides separately").Value = mqpar.proteogenomicPeptidesSeparately;
            
            param.GetParam<bool>("Epsilon score for mutations").Value = mqpar.epsilonMutationScore;
            param.GetParam<double>("Min. score for unmodified peptides").Value = mqpar.minScoreUnmodifiedPeptides;
            param.GetParam<double>("Min. delta score for unmodified peptides").Value =
                mqpar.minDeltaScoreUnmodifiedPeptides;
            param.GetParam<double>("Min. delta score for modified peptides").Value =
                mqpar.minDeltaScoreModifiedPeptides;
            param.GetParam<double>("Min. score for modified peptides").Value = mqpar.minScoreModifiedPeptides;
            param.GetParam<bool>("Second peptides").Value = mqpar.secondPeptide;

            param.GetParam<int>("Min. peptide length").Value = mqpar.minPepLen;
            param.GetParam<int>("Min. peptides").Value = mqpar.minPeptides;
            param.GetParam<int>("Min. unique peptides").Value = mqpar.minUniquePeptides;
            param.GetParam<int>("Min. razor + unique peptides").Value = mqpar.minRazorPeptides;

            param.GetParam<int>("Label min. ratio count").Value = mqpar.minRatioCount;

            // Turns the QuantMode enum into the choice position: All gives 0, Razor gives 1 and
            // Unique gives 2.
            SetQuantMode(mqpar.quantMode, param);
            // True selects position 0, "Normalized ratios". False selects position 1.
            SetUseNormRatiosForOccupancy(mqpar.useNormRatiosForOccupancy, param);

            // Sets the variation choice and, outside public builds, the subset parse rule beneath
            // it.
            SetMutationMode(mqpar.variationMode, mqpar.variationParseRule, param);
            SetUseCounterparts(mqpar.useCounterparts, param);
            param.GetParamWithSubParams<bool>("Use only unmodified peptides and...").Value =
                mqpar.restrictProteinQuantification;
            // Runs after the parent checkbox was assigned just above. The modification names are
            // written only if that checkbox is now checked.
            SetRestrictMods(mqpar.restrictMods, param);
            // Assigned before SetCustomQuantificationFile, which writes the file path only while
            // this box is checked.
            param.GetParamWithSubParams<bool>("Custom protein quantification").Value =
                mqpar.customProteinQuantification;
            SetCustomQuantificationFile(mqpar.customProteinQuantificationFile, param);
            // Selects the taxonomy rank by name, but only if the split box set near the top of
            // this method is on.
            SetTaxonomyLevel(mqpar.taxonomyLevel, param);
            // Throws unless mqpar.msmsParams holds exactly one entry per known analyzer, keyed by
            // analyzer name.
            SetMsmsParams(mqpar.msmsParams, param);

            // Missing fragmentation types are filled with their defaults and added to
            // mqpar.fragmentationSettings itself, so this call can change the settings object it
            // reads from.
            SetFragmentationSettings(mqpar.fragmentationSettings, param);
            param.GetParam<double>("Max. peptide mass [Da]").Value = mqpar.maxPeptideMass;
            param.GetParam<int>("Min. peptide length for unspecific search").Value =
                mqpar.minPeptideLengthForUnspecificSearch;
            param.GetParam<int>("Max. peptide length for unspecific search").Value =
                mqpar.maxPeptideLengthForUnspecificSearch;

            param.GetParam<bool>("Razor protein FDR").Value = mqpar.razorProteinFdr;
            param.GetParam<bool>("Verbose table column headers").Value = mqpar.verboseColumnHeaders;
            // Converts the enum to a choice position: None gives 0, Train gives 1 and Predict
            // gives 2. Any other enum value throws.
            param.GetParam<int>("Composition prediction").Value = CompositionPredictionToIndex(mqpar.compositionPrediction);
            param.GetParam<bool>("Show centroid mass differences").Value = mqpar.showCentroidMassDifferences;
            param.GetParam<bool>("Show isotope mass differences").Value = mqpar.showIsotopeMassDifferences;
            param.GetParam<bool>("Disable MD5").Value = mqpar.disableMd5;

            param.GetParam<bool>("ETD include b").Value = mqpar.etdIncludeB;
            param.GetParam<bool>("Use series reporters").Value = mqpar.useSeriesReporters;
            param.GetParam<double>("MS2 precursor mass shift").Value = mqpar.ms2PrecursorShift;
            param.GetParam<double>("Complementary ion ppm").Value = mqpar.complementaryIonPpm;
            param.GetParam<bool>("Cache bin inds").Value = mqpar.cacheBinInds;
            param.GetParam<int>("Max mods in site table").Value = mqpar.nModColumns;
            param.GetParam<int>("Andromeda cache size").Value = mqpar.andromedaCacheSize;
            // These four fields are copied only outside public builds. In public builds the
            // parameters keep whatever values they already hold.
            if (!BuildType.publicVersion)
            {
                param.GetParam<string>("Write peptide candidates for spectra").Value = mqpar.writePeptidesForSpectrumFile;
                param.GetParam<string[]>("Import intensity predictions").Value = mqpar.intensityPredictionsFile;
                param.GetParamWithSubParams<bool>("Intensity prediction").Value = mqpar.intensPred;
                SetIntensPredModelSettings(mqpar.intensPredModelReTrain, param);
            }
            // Pushes all values assigned above into their controls in one pass. Without it, the
            // controls would still show their earlier state.
            param.UpdateControlsFromValue();
        }

        /// <summary>
        /// Fills the dependent-peptide subtree level by level. At each level the switch is
        /// assigned, its control is refreshed, and only then, if the switch is true, are its
        /// sub-parameters fetched and filled. Levels under a false switch keep their earlier
        /// values.
        /// </summary>
        private static void SetDependentPeptides(Parameters param, DorleRaParams mqpar)
        {
            ParameterWithSubParams<bool> def = param.GetParamWithSubParams<bool>("Dependent peptides");
            def.Value = mqpar.dependentPeptides;
            // The control is refreshed before GetSubParameters is called, so the sub-parameter set
            // fetched next matches the value just assigned.
            def.UpdateControlFromValue();
            if (mqpar.dependentPeptides)
            {
                Parameters depParams = def.GetSubParameters();
                depParams.GetParam<double>("FDR").Value = mqpar.dependentPeptideFdr;
                depParams.GetParam<double>("Mass bin size [Da]").Value = mqpar.dependentPeptideMassBin;
                // The FDR and bin size are pushed to their controls before descending into the
                // between-runs switch, which then gets its own refresh.
                depParams.UpdateControlsFromValue();
                ParameterWithSubParams<bool> cDef = depParams.GetParamWithSubParams<bool>(
                    "Dependent peptide match between runs");
                cDef.Value = mqpar.dependentPeptidesBetweenRuns;
                cDef.UpdateControlFromValue();
                // Reads the value just assigned, so it equals mqpar.dependentPeptidesBetweenRuns.
                if (cDef.Value)
                {
                    Parameters cDepParams = cDef.GetSubParameters();
                    cDepParams.GetParam<bool>("Only within experiment").Value = mqpar.dependentPeptidesWithinExperiment;
                    cDepParams.GetParam<bool>("Only within parameter group").Value =
                        mqpar.dependentPeptidesWithinParameterGroup;
                    cDepParams.UpdateControlsFromValue();
                    ParameterWithSubParams<bool> rDef = cDepParams.GetParamWithSubParams<bool>(
                        "Restrict fraction difference");
                    rDef.Value = mqpar.dependentPeptidesRestrictFractions;
                    rDef.UpdateControlFromValue();
                    // The fraction difference is written only when restriction is on. Its control
                    // is refreshed by the final UpdateControlsFromValue in SetParametersInGui.
                    if (mqpar.dependentPeptidesRestrictFractions)
                    {
                        rDef.GetSubParameters().GetParam<int>("Fraction difference").Value =
                            mqpar.dependentPeptidesFractionDifference;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of SetDependentPeptides that reads the subtree back into mqpar. A field below a
        /// false switch is left as it was on mqpar and is not reset. For example, with the
        /// between-runs switch off, dependentPeptidesWithinExperiment keeps its earlier value.
        /// </summary>
        private static void GetDependentPeptides(DorleRaParams mqpar, Parameters param)
        {
            ParameterWithSubParams<bool> def = param.GetParamWithSubParams<bool>("Dependent peptides");
            mqpar.dependentPeptides = def.Value;
            if (mqpar.dependentPeptides)
            {
                Parameters depParams = def.GetSubParameters();
                mqpar.dependentPeptideFdr = depParams.GetParam<double>("FDR").Value;
                mqpar.dependentPeptideMassBin = depParams.GetParam<double>("Mass bin size [Da]").Value;
                ParameterWithSubParams<bool> cDef = depParams.GetParamWithSubParams<bool>(
                    "Dependent peptide match between runs");
                mqpar.dependentPeptidesBetweenRuns = cDef.Value;
                if (cDef.Value)
                {
                    Parameters cDepParams = cDef.GetSubParameters();
                    mqpar.dependentPeptidesWithinExperiment = cDepParams.GetParam<bool>("Only within experiment").Value;
                    mqpar.dependentPeptidesWithinParameterGroup =
                        cDepParams.GetParam<bool>("Only within parameter group").Value;
                    ParameterWithSubParams<bool> rDef = cDepParams.GetParamWithSubParams<bool>(
                        "Restrict fraction difference");
                    mqpar.dependentPeptidesRestrictFractions = rDef.Value;
                    if (mqpar.dependentPeptidesRestrictFractions)
                    {
                        mqpar.dependentPeptidesFractionDifference =
                            rDef.GetSubParameters().GetParam<int>("Fraction difference").Value;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the tree back into mqpar, mostly through Value2. Nested settings go through Get
        /// helpers that return a fixed fallback when their parent switch is off: 0 for windows,
        /// false for flags, "" for files, an empty array for modification lists, "Species" for the
        /// taxonomy level, and true for the de novo and retrain flags.
        /// </summary>
        public static void UpdateParameters(Parameters param, DorleRaParams mqpar)
        {
            mqpar.fixedSearchFolder = param.GetParam<string>("Fixed andromeda index folder").Value2;
            // The table is converted back to fasta entries. It is sorted further down, after all
            // other fields are read.
            mqpar.fastaFiles = FastaFileInfo.AdaptFastaFiles(param.GetParam<string[][]>("Fasta files").Value2);
            
            mqpar.fastaFilesProteogenomics =
                FastaFileInfo.AdaptFastaFiles(param.GetParam<string[][]>("Proteogenomics fasta files").Value2);
            mqpar.fastaFilesFirstSearch =
                FastaFileInfo.AdaptFastaFiles(param.GetParam<string[][]>("Separate fasta file for first search").Value2);
            // Maps the choice position through the fixed order revert, randomize, reward. For
            // example, position 0 gives "revert". A position outside 0 to 2 would make the array
            // index throw an IndexOutOfRangeException.
            mqpar.decoyMode = new[] { "revert", "randomize", "reward" }[param.GetParam<int>("Decoy mode").Value2];
            mqpar.includeContaminants = param.GetParam<bool>("Include contaminants").Value2;

            mqpar.fixedCombinedFolder = param.GetParam<string>("Combined folder location").Value2;

            // Both helpers build new dictionaries keyed by name, replacing whatever mqpar held
            // before rather than merging into it.
            mqpar.msmsParams = GetFragmentSpectrumSettings(param);
            mqpar.fragmentationSettings = GetFragmentationTypeSettings(param);

            mqpar.epsilonMutationScore = param.GetParam<bool>("Epsilon score for mutations").Value2;
            mqpar.mutatedPeptidesSeparately = param.GetParam<bool>("Evaluate variant peptides separately").Value2;
            mqpar.proteogenomicPeptidesSeparately = param.GetParam<bool>("Evaluate proteogenomic peptides separately").Value2;
            mqpar.minScoreUnmodifiedPeptides = param.GetParam<double>("Min. score for unmodified peptides").Value2;
            mqpar.minDeltaScoreUnmodifiedPeptides = param.GetParam<double>("Min. delta score for unmodified peptides").Value2;
            mqpar.minScoreModifiedPeptides = param.GetParam<double>("Min. score for modified peptides").Value2;
            mqpar.minDeltaScoreModifiedPeptides = param.GetParam<double>("Min. delta score for modified peptides").Value2;
            mqpar.secondPeptide = param.GetParam<bool>("Second peptides").Value2;

            mqpar.matchBetweenRuns = param.GetParamWithSubParams<bool>("Match between runs").Value2;
            mqpar.useDeltaScore = param.GetParam<bool>("Base FDR calculations on delta score").Value2;
            mqpar.splitProteinGroupsByTaxonomy = param.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID").Value2;

            mqpar.dependentPeptides = param.GetParamWithSubParams<bool>("Dependent peptides").Value2;

            mqpar.separateLfq = param.GetParam<bool>("Separate LFQ in parameter groups").Value2;
            mqpar.lfqStabilizeLargeRatios = param.GetParam<bool>("Stabilize large LFQ ratios").Value2;
            mqpar.lfqTopNPeptides = param.GetParam<int>("Top N peptides").Value2;
            mqpar.lfqRequireMsms = param.GetParam<bool>("Require MS/MS for LFQ comparisons").Value2;
            mqpar.ibaq = param.GetParamWithSubParams<bool>("iBAQ").Value2;
            mqpar.independentEnzymes = param.GetParam<bool>("Independent enzymes").Value2;
            mqpar.avalon = param.GetParam<bool>("AVALON").Value2;
            mqpar.top3 = param.GetParam<bool>("Top3").Value2;
            
            // GetIbaqLogFit returns the "Log fit" value whenever that sub-parameter can be found.
            // It does not look at whether iBAQ itself is checked.
            mqpar.ibaqLogFit = GetIbaqLogFit(param);

            // Reads the nested dependent-peptide settings. Its first step assigns
            // mqpar.dependentPeptides again from the same parameter.
            GetDependentPeptides(mqpar, param);
            mqpar.deNovoSequencing = param.GetParamWithSubParams<bool>("De-novo sequencing").Value2;
            // Returns true when de novo sequencing is off. Otherwise it returns the "Include
            // variable modifications" switch.
            mqpar.deNovoVarMods = GetDeNovoVarMods(param);

            mqpar.massDifferenceSearch = param.GetParamWithSubParams<bool>("Mass difference search").Value2;
            mqpar.isotopeCalc = param.GetParam<bool>("Isotope calculations").Value2;

            mqpar.minPepLen = param.GetParam<int>("Min. peptide length").Value2;

            mqpar.peptideFdr = param.GetParam<double>("PSM FDR").Value2;
            mqpar.psmFdrCrosslink = param.GetParam<double>("PSM FDR Crosslink").Value2;
            mqpar.proteinFdr = param.GetParam<double>("Protein FDR").Value2;
            mqpar.siteFdr = param.GetParam<double>("Site decoy fraction").Value2;
            // True only for position 0, "Normalized ratios". This is the inverse of
            // SetUseNormRatiosForOccupancy.
            mqpar.useNormRatiosForOccupancy = param.GetParam<int>("Use for occupancies").Value2 == 0;

            // The parse rule comes back through the out argument straight into
            // mqpar.variationParseRule. It is "" for every mode except a FASTA subset outside
            // public builds.
            mqpar.variationMode = GetMutationMode(param, out mqpar.variationParseRule);
            mqpar.minPeptides = param.GetParam<int>("Min. peptides").Value2;
            mqpar.minUniquePeptides = param.GetParam<int>("Min. unique peptides").Value2;
            mqpar.minRazorPeptides = param.GetParam<int>("Min. razor + unique peptides").Value2;
            // Note the inversion: a checked "Discard unmodified counterpart peptides" gives
            // useCounterparts false.
            mqpar.useCounterparts = GetUseCounterparts(param);
            mqpar.minRatioCount = param.GetParam<int>("Label min. ratio count").Value2;
            mqpar.restrictProteinQuantification = param.GetParamWithSubParams<bool>(
                "Use only unmodified peptides and...").Value2;
            // Modification names, not positions. The array is empty when the restriction box is
            // off.
            mqpar.restrictMods = GetRestrictMods(param);
            mqpar.customProteinQuantification = param.GetParamWithSubParams<bool>("Custom protein quantification").Value2;
            mqpar.customProteinQuantificationFile = GetCustomQuantificationFile(param);

            mqpar.matchingTimeWindow = GetMatchingTimeWindow(param);
            mqpar.matchingIonMobilityWindow = GetMatchingIonMobilityWindow(param);
            mqpar.matchUnidentifiedFeatures = GetMatchUnidentifiedFeatures(param);
            mqpar.alignmentTimeWindow = GetAlignmentTimeWindow(param);
            mqpar.alignmentIonMobilityWindow = GetAlignmentIonMobilityWindow(param);
    
            mqpar.quantMode = GetQuantMode(param);
            mqpar.massDifferenceMods = GetMassDifferenceMods(param);

            mqpar.calcPeakProperties = param.GetParam<bool>("Calculate peak properties").Value2;
            mqpar.useDotNetCore = param.GetParam<bool>("Use .NET Core").Value2;
            mqpar.profilePerformance = param.GetParam<bool>("Profile performance").Value2;
            mqpar.mainSearchMaxCombinations = param.GetParam<int>("Main search max. combinations").Value2;

            mqpar.advancedSiteIntensities = param.GetParam<bool>("Advanced site intensities").Value2;
            mqpar.writeMsScansTable = param.GetParam<bool>("Write msScans table").Value2;
            mqpar.writeDiaFragmentTable = param.GetParam<bool>("Write DIA fragments table").Value2;
            mqpar.writeMsmsScansTable = param.GetParam<bool>("Write msmsScans table").Value2;
            mqpar.writePasefMsmsScansTable = param.GetParam<bool>("Write pasefMsmsScans table").Value2;
            mqpar.writeAccumulatedPasefMsmsScansTable = param.GetParam<bool>("Write accumulatedPasefMsmsScans table")
                .Value2;
            mqpar.writeMs3ScansTable = param.GetParam<bool>("Write ms3Scans table").Value2;
            mqpar.writeAllPeptidesTable = param.GetParam<bool>("Write allPeptides table").Value2;
            mqpar.writeMzRangeTable = param.GetParam<bool>("Write mzRange table").Value2;
            mqpar.writeMzTab = param.GetParam<bool>("Write mzTab").Value2;

            mqpar.advancedRatios = param.GetParam<bool>("Advanced ratio estimation").Value2;
            mqpar.rtShift = param.GetParam<bool>("RT shift").Value2;
            mqpar.matchBetweenRunsFdr = GetMatchBetweenRunsFdr(param);

            // The three fasta arrays are sorted after reading, so the stored order is the sort
            // order and not the row order of the tables.
            Array.Sort(mqpar.fastaFiles);
            Array.Sort(mqpar.fastaFilesProteogenomics);
            Array.Sort(mqpar.fastaFilesFirstSearch);

            mqpar.maxPeptideMass = param.GetParam<double>("Max. peptide mass [Da]").Value2;
            mqpar.minPeptideLengthForUnspecificSearch = param.GetParam<int>("Min. peptide length for unspecific search")
                .Value2;
            mqpar.maxPeptideLengthForUnspecificSearch = param.GetParam<int>("Max. peptide length for unspecific search")
                .Value2;

            mqpar.razorProteinFdr = param.GetParam<bool>("Razor protein FDR").Value2;
            mqpar.verboseColumnHeaders = param.GetParam<bool>("Verbose table column headers").Value2;
            mqpar.compositionPrediction = IndexToCompositionPrediction(param.GetParam<int>("Composition prediction").Value2);
            mqpar.showCentroidMassDifferences = param.GetParam<bool>("Show centroid mass differences").Value2;
            mqpar.showIsotopeMassDifferences = param.GetParam<bool>("Show isotope mass differences").Value2;
            mqpar.disableMd5 = param.GetParam<bool>("Disable MD5").Value2;
            mqpar.etdIncludeB = param.GetParam<bool>("ETD include b").Value2;
            mqpar.useSeriesReporters = param.GetParam<bool>("Use series reporters").Value2;
            mqpar.ms2PrecursorShift = param.GetParam<double>("MS2 precursor mass shift").Value2;
            mqpar.complementaryIonPpm = param.GetParam<double>("Complementary ion ppm").Value2;
            mqpar.cacheBinInds = param.GetParam<bool>("Cache bin inds").Value2;
            mqpar.nModColumns = param.GetParam<int>("Max mods in site table").Value2;
            mqpar.andromedaCacheSize = param.GetParam<int>("Andromeda cache size").Value2;

            mqpar.taxonomyLevel = GetTaxonomyLevel(param);

            // Outside public builds only. In public builds these mqpar fields keep their earlier
            // values.
            if (!BuildType.publicVersion)
            {
                mqpar.writePeptidesForSpectrumFile = param.GetParam<string>("Write peptide candidates for spectra").Value2;
                mqpar.intensityPredictionsFile = param.GetParam<string[]>("Import intensity predictions").Value2;
                // The imported prediction file list is sorted as well, so its stored order does
                // not follow the order of selection.
                Array.Sort(mqpar.intensityPredictionsFile);
                mqpar.intensPred = param.GetParamWithSubParams<bool>("Intensity prediction").Value2;
                mqpar.intensPredModelReTrain = GetIntensPredModelSettings(param);
            }
        }

        /// <summary>
        /// Returns the opposite of "Discard unmodified counterpart peptides" when the restriction
        /// box is checked, and false when it is unchecked. For example, a checked restriction with
        /// discard on gives false, and with discard off gives true. SetValueFromControl is called
        /// on both levels before their Value is read.
        /// </summary>
        private static bool GetUseCounterparts(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>(
                "Use only unmodified peptides and...");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<bool> p = swp.GetSubParameters().GetParam<bool>("Discard unmodified counterpart peptides");
                p.SetValueFromControl();
                return !p.Value;
            }
            return false;
        }

        /// <summary>
        /// Builds one FragmentSpectrumSettings per analyzer from the fifteen-entry blocks made by
        /// AddMassAnalyzers. Unit positions equal to 1 become true, meaning ppm. Dictionary.Add
        /// throws ArgumentException if two analyzers share a name.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> GetFragmentSpectrumSettings(Parameters parameters)
        {
            var dict = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                var msmsAnalyzerSettings = new FragmentSpectrumSettings(
                    ma.Name,
                    parameters.GetParam<int>(ma.Name + " top peaks per Da interval").Value2,
                    parameters.GetParam<double>(ma.Name + " top x mass window [Da]").Value2,
                    parameters.GetParam<double>(ma.Name + " MS/MS match tolerance").Value2,
                    parameters.GetParam<int>(ma.Name + " MS/MS match tolerance unit").Value2 == 1,
                    parameters.GetParam<double>(ma.Name + " MS/MS de novo tolerance").Value2,
                    parameters.GetParam<int>(ma.Name + " MS/MS de novo tolerance unit").Value2 == 1,
                    parameters.GetParam<double>(ma.Name + " MS/MS deisotoping tolerance").Value2,
                    parameters.GetParam<int>(ma.Name + " MS/MS deisotoping tolerance unit").Value2 == 1,
                    parameters.GetParam<bool>(ma.Name + " de-isotoping").Value2,
                    parameters.GetParam<bool>(ma.Name + " higher charges").Value2,
                    parameters.GetParam<bool>(ma.Name + " water loss").Value2,
                    parameters.GetParam<bool>(ma.Name + " ammonia loss").Value2,
                    parameters.GetParam<bool>(ma.Name + " dependent losses").Value2,
                    parameters.GetParam<bool>(ma.Name + " recalibration").Value2);
                dict.Add(ma.Name, msmsAnalyzerSettings);
            }
            return dict;
        }

        /// <summary>
        /// Builds one FragmentationTypeSettings per fragmentation type from the name-prefixed
        /// entries added by AddFragmentationMethods. The argument order must match the constructor,
        /// as in SetFragmentationSettings' default case.
        /// </summary>
        private static Dictionary<string, FragmentationTypeSettings> GetFragmentationTypeSettings(
            Parameters parameters)
        {
            var dict = new Dictionary<string, FragmentationTypeSettings>();
            foreach (FragmentationType ft in FragmentationType.AllTypes)
            {
                var type = new FragmentationTypeSettings(
                    ft.Name,
                    parameters.GetParam<bool>(ft.Name + " connected").Value2, 
                    parameters.GetParam<double>(ft.Name + " connected score0").Value2,
                    parameters.GetParam<double>(ft.Name + " connected score1").Value2, 
                    parameters.GetParam<double>(ft.Name + " connected score2").Value2,
                    parameters.GetParam<bool>(ft.Name + " internal fragments").Value2,
                    parameters.GetParam<double>(ft.Name + " internal fragment weight").Value2,
                    parameters.GetParam<string>(ft.Name + " internal fragment aas").Value2);
                dict.Add(ft.Name, type);
            }
            return dict;
        }

        /// <summary>
        /// Returns true when de novo sequencing is off, so the stored default is to include
        /// variable modifications. When it is on, the sub-parameter's value is returned after
        /// SetValueFromControl.
        /// </summary>
        private static bool GetDeNovoVarMods(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("De-novo sequencing");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<bool> d = swp.GetSubParameters().GetParam<bool>("Include variable modifications");
                d.SetValueFromControl();
                return d.Value;
            }
            return true;
        }

        /// <summary>
        /// Like GetDeNovoVarMods, falls back to true when the parent switch is off. Otherwise it
        /// returns the retrain switch.
        /// </summary>
        private static bool GetIntensPredModelSettings(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Intensity prediction");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<bool> rt = swp.GetSubParameters().GetParam<bool>("Re-train intensity prediction model");
                rt.SetValueFromControl();
                return rt.Value;
            }
            return true;
        }

        /// <summary>
        /// Splits the ';'-separated StringValue of the multi-choice parameter and drops empty
        /// pieces. For example, "a;b;" gives ["a", "b"], and an empty StringValue gives an empty
        /// array. An empty array is also returned when the search is off.
        /// </summary>
        private static string[] GetMassDifferenceMods(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Mass difference search");
            if (swp.Value2)
            {
                Parameter<int[]> d = swp.GetSubParameters().GetParam<int[]>("Modifications");
                d.SetValueFromControl();
                return d.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// Returns 0 when match between runs is off. Otherwise it returns the window in minutes.
        /// </summary>
        private static double GetMatchingTimeWindow(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value2)
            {
                Parameter<double> d = swp.GetSubParameters().GetParam<double>("Match time window [min]");
                return d.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Same pattern as the time window. It returns 0 when match between runs is off.
        /// </summary>
        private static double GetMatchingIonMobilityWindow(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value2)
            {
                Parameter<double> d = swp.GetSubParameters().GetParam<double>("Match ion mobility window [indices]");
                return d.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Returns false when match between runs is off, even if the hidden sub-parameter is
        /// checked.
        /// </summary>
        private static bool GetMatchUnidentifiedFeatures(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value2)
            {
                Parameter<bool> d = swp.GetSubParameters().GetParam<bool>("Match unidentified features");
                return d.Value2;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when match between runs is off.
        /// </summary>
        private static double GetAlignmentTimeWindow(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value2)
            {
                Parameter<double> d = swp.GetSubParameters().GetParam<double>("Alignment time window [min]");
                return d.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 when match between runs is off.
        /// </summary>
        private static double GetAlignmentIonMobilityWindow(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value2)
            {
                Parameter<double> d = swp.GetSubParameters().GetParam<double>("Alignment ion mobility window [indices]");
                return d.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Maps the choice position to QuantMode: 0 gives All, 1 gives Razor and 2 gives Unique.
        /// This is the inverse of SetQuantMode. Any other position throws.
        /// </summary>
        private static QuantMode GetQuantMode(Parameters parameters)
        {
            var c = parameters.GetParam<int>("Peptides for quantification");
            switch (c.Value2)
            {
                case 0:
                    return QuantMode.All;
                case 1:
                    return QuantMode.Razor;
                case 2:
                    return QuantMode.Unique;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// Checks with FindParameter that "Log fit" exists before calling GetParam. It returns
        /// false only when the sub-parameter set lacks it.
        /// </summary>
        private static bool GetIbaqLogFit(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("iBAQ");
            swp.SetValueFromControl();
            if (swp.GetSubParameters().FindParameter("Log fit") != null)
            {
                Parameter<bool> logFit = swp.GetSubParameters().GetParam<bool>("Log fit");
                return logFit.Value2;
            }
            return false;
        }

        /// <summary>
        /// Returns false when match between runs is off. Otherwise it returns the nested FDR
        /// switch, read through SetValueFromControl and then Value.
        /// </summary>
        private static bool GetMatchBetweenRunsFdr(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<bool> lf = swp.GetSubParameters().GetParam<bool>("Match between runs FDR");
                lf.SetValueFromControl();
                return lf.Value;
            }
            return false;
        }

        /// <summary>
        /// When the split box is checked, the chosen position indexes
        /// TaxonomyRanks.mainRankStrings, so position 7 returns that array's eighth rank string.
        /// When unchecked, it returns "Species" whatever the Level choice holds.
        /// </summary>
        private static string GetTaxonomyLevel(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID");
            swp.SetValueFromControl();
            if (swp.Value) 
            {
      
                Parameter<int> c = swp.GetSubParameters().GetParam<int>("Level");
                c.SetValueFromControl();

                return TaxonomyRanks.mainRankStrings[c.Value];
            }
            return "Species";
        }

        /// <summary>
        /// Returns the names of the checked quantification modifications, split from the
        /// ';'-separated StringValue with empty pieces dropped. It returns an empty array when the
        /// restriction box is off.
        /// </summary>
        private static string[] GetRestrictMods(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>(
                "Use only unmodified peptides and...");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<int[]> or = swp.GetSubParameters().GetParam<int[]>(
                    "Modifications used in protein quantification");
                or.SetValueFromControl();
                return or.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// Returns "" when custom quantification is off. Otherwise it returns the chosen file path.
        /// </summary>
        private static string GetCustomQuantificationFile(Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Custom protein quantification");
            swp.SetValueFromControl();
            if (swp.Value)
            {
                Parameter<string> fp = swp.GetSubParameters().GetParam<string>("File");
                fp.SetValueFromControl();
                return fp.Value;
            }
            return "";
        }

        /// <summary>
        /// Inverse of CompositionPredictionToIndex: 0 gives None, 1 gives Train and 2 gives
        /// Predict. Other positions throw.
        /// </summary>
        private static CompositionPredictionMode IndexToCompositionPrediction(int ind)
        {
            switch (ind)
            {
                case 0:
                    return CompositionPredictionMode.None;
                case 1:
                    return CompositionPredictionMode.Train;
                case 2:
                    return CompositionPredictionMode.Predict;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Maps the variation choice position to VariationMode: 0 gives none, 1 gives FASTA and 2
        /// gives codons. This follows the list order in GetMutationModeParam. The parse rule is
        /// non-empty only for FASTA outside public builds when "Define subset" is checked. Every
        /// non-throwing path assigns parseRule, as the out parameter requires.
        /// </summary>
        private static VariationMode GetMutationMode(Parameters param, out string parseRule)
        {
            VariationMode r;
            ParameterWithSubParams<int> variationModeP = param.GetParamWithSubParams<int>("Variation mode");
            switch (variationModeP.Value2)
            {
                case 0:
                    r = VariationMode.none;
                    parseRule = "";
                    break;
                case 1:
                    r = VariationMode.FASTA;
                    // Public builds create no "Define subset" sub-parameter, so it must not be
                    // looked up there.
                    if (BuildType.publicVersion)
                    {
                        parseRule = "";
                    }
                    else
                    {
                        variationModeP.SetValueFromControl();
                        Parameters parameters = variationModeP.GetSubParameters();
                        ParameterWithSubParams<bool> def = parameters.GetParamWithSubParams<bool>("Define subset");
                        if (!def.Value2)
                        {
                            parseRule = "";
                        }
                        else
                        {
                            def.SetValueFromControl();
                            parseRule = def.GetSubParameters().GetParam<string>("Subset parse rule").Value2;
                        }
                    }
                    break;
                case 2:
                    r = VariationMode.codons;
                    parseRule = "";
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            return r;
        }

        /// <summary>
        /// Writes the names as one ';'-separated string through StringUtils.Concat. This is the
        /// counterpart of the split in GetRestrictMods, and the parameter maps the names back to
        /// positions. It does nothing when the restriction box is unchecked.
        /// </summary>
        private static void SetRestrictMods(string[] value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>(
                "Use only unmodified peptides and...");
            if (swp.Value)
            {
                Parameter<int[]> or = swp.GetSubParameters().GetParam<int[]>(
                    "Modifications used in protein quantification");
                or.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Stores the inverse value, matching GetUseCounterparts. For example, useCounterparts true
        /// unchecks "Discard unmodified counterpart peptides". It does nothing when the restriction
        /// box is unchecked.
        /// </summary>
        private static void SetUseCounterparts(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>(
                "Use only unmodified peptides and...");
            if (swp.Value)
            {
                Parameter<bool> p = swp.GetSubParameters().GetParam<bool>("Discard unmodified counterpart peptides");
                p.Value = !value;
            }
        }

        /// <summary>
        /// Writes the path only while custom quantification is checked.
        /// </summary>
        private static void SetCustomQuantificationFile(string value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Custom protein quantification");
            if (swp.Value)
            {
                Parameter<string> fp = swp.GetSubParameters().GetParam<string>("File");
                fp.Value = value;
            }
        }

        /// <summary>
        /// True gives position 0, "Normalized ratios", and false gives 1.
        /// </summary>
        private static void SetUseNormRatiosForOccupancy(bool value, Parameters parameters)
        {
            Parameter<int> c = parameters.GetParam<int>("Use for occupancies");
            c.Value = value ? 0 : 1;
        }

        /// <summary>
        /// Inverse of GetMutationMode. For FASTA outside public builds, "Define subset" is checked
        /// exactly when parseRule is non-empty. A null or "" rule leaves the box unchecked and the
        /// stored rule string untouched.
        /// </summary>
        private static void SetMutationMode(VariationMode value, string parseRule, Parameters parameters)
        {
            ParameterWithSubParams<int> variationModeP = parameters.GetParamWithSubParams<int>("Variation mode");

            switch (value)
            {
                case VariationMode.none:
                    variationModeP.Value = 0;
                    break;
                case VariationMode.FASTA:
                    variationModeP.Value = 1;
                    if (!BuildType.publicVersion)
                    {
                        bool visible = !string.IsNullOrEmpty(parseRule);
                        ParameterWithSubParams<bool> def = variationModeP.GetSubParameters().GetParamWithSubParams<bool>("Define subset");
                        def.Value = visible;
                        if (visible)
                        {
                            def.GetSubParameters().GetParam<string>("Subset parse rule").Value = parseRule;
                        }
                    }

                    break;
                case VariationMode.codons:
                    variationModeP.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Inverse of GetQuantMode. An unlisted enum value throws.
        /// </summary>
        private static void SetQuantMode(QuantMode value, Parameters parameters)
        {
            Parameter<int> c = parameters.GetParam<int>("Peptides for quantification");
            switch (value)
            {
                case QuantMode.All:
                    c.Value = 0;
                    break;
                case QuantMode.Razor:
                    c.Value = 1;
                    break;
                case QuantMode.Unique:
                    c.Value = 2;
                    break;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// Requires a non-empty dictionary with exactly one entry per analyzer. A count mismatch
        /// throws the generic error, and a missing analyzer name throws an error naming that
        /// analyzer. For example, with three analyzers and two entries the first check throws. The
        /// tolerance units are written back as positions, with ppm giving 1 and Da giving 0.
        /// </summary>
        private static void SetMsmsParams(
            IDictionary<string, FragmentSpectrumSettings> msmsParams, Parameters parameters)
        {
            if (msmsParams.Count == 0 || !(msmsParams.Count == MsmsMassAnalyzer.AllMassAnalyzers.Length))
            {
                throw new Exception("Cannot set MS/MS properties for any analyzer.");
            }
            foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                if (!msmsParams.ContainsKey(ma.Name))
                {
                    throw new Exception("Can not set MS/MS properties for " + ma.Name + " analyzer.");
                }
                var settings = msmsParams[ma.Name];
                parameters.GetParam<double>(ma.Name + " MS/MS match tolerance").Value = settings.MatchTolerance;
                parameters.GetParam<double>(ma.Name + " MS/MS de novo tolerance").Value = settings.DeNovoTolerance;
                parameters.GetParam<double>(ma.Name + " MS/MS deisotoping tolerance").Value = settings.DeisotopeTolerance;
                parameters.GetParam<int>(ma.Name + " MS/MS match tolerance unit").Value =
                    settings.MatchToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(ma.Name + " MS/MS de novo tolerance unit").Value =
                    settings.DeNovoToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(ma.Name + " MS/MS deisotoping tolerance unit").Value =
                    settings.DeisotopeToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(ma.Name + " top peaks per Da interval").Value = settings.Topx;
                parameters.GetParam<double>(ma.Name + " top x mass window [Da]").Value = settings.TopxInterval;
                parameters.GetParam<bool>(ma.Name + " de-isotoping").Value = settings.Deisotope;
                parameters.GetParam<bool>(ma.Name + " higher charges").Value = settings.HigherCharges;
                parameters.GetParam<bool>(ma.Name + " water loss").Value = settings.IncludeWater;
                parameters.GetParam<bool>(ma.Name + " ammonia loss").Value = settings.IncludeAmmonia;
                parameters.GetParam<bool>(ma.Name + " dependent losses").Value = settings.DependentLosses;
                parameters.GetParam<bool>(ma.Name + " recalibration").Value = settings.Recalibration;
            }
        }

        /// <summary>
        /// Unlike SetMsmsParams, this does not throw on missing entries. A fragmentation type
        /// without settings gets a FragmentationTypeSettings built from its defaults, which is
        /// added to the passed dictionary and then written to the parameters like any other entry.
        /// </summary>
        private static void SetFragmentationSettings(
            Dictionary<string, FragmentationTypeSettings> fragmentationSettings, Parameters parameters)
        {
            foreach (FragmentationType ft in FragmentationType.AllTypes)
            {
                if (!fragmentationSettings.ContainsKey(ft.Name))
                {
                    var ti = new FragmentationTypeSettings(
                        ft.Name, ft.ConnectedDefault, ft.ConnectedScore0Default, ft.ConnectedScore1Default, 
                        ft.ConnectedScore2Default, ft.InternalFragmentsDefault, ft.InternalFragmentWeightDefault, 
                        ft.InternalFragmentAasDefault);
                    fragmentationSettings.Add(ft.Name, ti);
                }
                FragmentationTypeSettings ss = fragmentationSettings[ft.Name];
                parameters.GetParam<bool>(ft.Name + " connected").Value = ss.Connected;
                parameters.GetParam<double>(ft.Name + " connected score0").Value = ss.ConnectedScore0;
                parameters.GetParam<double>(ft.Name + " connected score1").Value = ss.ConnectedScore1;
                parameters.GetParam<double>(ft.Name + " connected score2").Value = ss.ConnectedScore2;
                parameters.GetParam<bool>(ft.Name + " internal fragments").Value = ss.InternalFragments;
                parameters.GetParam<double>(ft.Name + " internal fragment weight").Value = ss.InternalFragmentWeight;
                parameters.GetParam<string>(ft.Name + " internal fragment aas").Value = ss.InternalFragmentAas;
            }
        }

        /// <summary>
        /// Matches case-insensitively through ToLower. "Revert" and "REVERT" both give 0,
        /// "randomize" gives 1 and "reward" gives 2. Null throws with the parameter name, and any
        /// other string throws.
        /// </summary>
        private static void SetRandomize(string value, Parameters parameters)
        {
            Parameter<int> a = parameters.GetParam<int>("Decoy mode");
            if (value == null)
            {
                throw new Exception("Parameter " + a.Name + " was not set properly");
            }
            switch (value.ToLower())
            {
                case "revert":
                    a.Value = 0;
                    break;
                case "randomize":
                    a.Value = 1;
                    break;
                case "reward":
                    a.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes the ';'-joined names only while mass difference search is checked. This is the
        /// counterpart of GetMassDifferenceMods.
        /// </summary>
        private static void SetMassDifferenceMods(string[] value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Mass difference search");
            if (swp.Value)
            {
                Parameter<int[]> d = swp.GetSubParameters().GetParam<int[]>("Modifications");
                d.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Writes the variable-modification switch only while de novo sequencing is checked.
        /// </summary>
        private static void SetDeNovoVarMods(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("De-novo sequencing");
            if (swp.Value)
            {
                Parameter<bool> d = swp.GetSubParameters().GetParam<bool>("Include variable modifications");
                d.Value = value;
            }
        }

        /// <summary>
        /// Writes the retrain switch only while intensity prediction is checked.
        /// </summary>
        private static void SetIntensPredModelSettings(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Intensity prediction");
            if (swp.Value)
            {
                Parameter<bool> rt = swp.GetSubParameters().GetParam<bool>("Re-train intensity prediction model");
                rt.Value = value;
            }
        }

        /// <summary>
        /// Writes "Log fit" only while iBAQ is checked.
        /// </summary>
        private static void SetIbaqLogFit(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("iBAQ");
            if (swp.Value)
            {
                Parameter<bool> logFit = swp.GetSubParameters().GetParam<bool>("Log fit");
                logFit.Value = value;
            }
        }

        /// <summary>
        /// Each of the next six setters checks the "Match between runs" Value and writes one
        /// sub-parameter only when it is true.
        /// </summary>
        private static void SetMatchingTimeWindow(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<double> window = swp.GetSubParameters().GetParam<double>("Match time window [min]");
                window.Value = value;
            }
        }

        private static void SetMatchingIonMobilityWindow(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<double> window = swp.GetSubParameters().GetParam<double>("Match ion mobility window [indices]");
                window.Value = value;
            }
        }

        private static void SetMatchUnidentifiedFeatures(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<bool> matchUnidentifiedFeatures = swp.GetSubParameters().GetParam<bool>("Match unidentified features");
                matchUnidentifiedFeatures.Value = value;
            }
        }

        private static void SetAlignmentTimeWindow(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<double> window = swp.GetSubParameters().GetParam<double>("Alignment time window [min]");
                window.Value = value;
            }
        }

        private static void SetAlignmentIonMobilityWindow(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<double> window = swp.GetSubParameters().GetParam<double>("Alignment ion mobility window [indices]");
                window.Value = value;
            }
        }

        private static void SetMatchBetweenRunsFdr(bool value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (swp.Value)
            {
                Parameter<bool> lf = swp.GetSubParameters().GetParam<bool>("Match between runs FDR");
                lf.Value = value;
            }
        }

        /// <summary>
        /// Selects the rank by its string through StringValue. This is the counterpart of
        /// GetTaxonomyLevel, which returns mainRankStrings at the chosen position. It does nothing
        /// while splitting is off.
        /// </summary>
        private static void SetTaxonomyLevel(string value, Parameters parameters)
        {
            ParameterWithSubParams<bool> swp = parameters.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID");
            if (swp.Value)
            {
                Parameter<int> c = swp.GetSubParameters().GetParam<int>("Level");
                
                c.StringValue = value;
            }
        }

        /// <summary>
        /// Inverse of IndexToCompositionPrediction. The positions must follow the choice list
        /// {"None", "Train", "Predict"}.
        /// </summary>
        private static int CompositionPredictionToIndex(CompositionPredictionMode mode)
        {
            switch (mode)
            {
                case CompositionPredictionMode.None:
                    return 0;
                case CompositionPredictionMode.Train:
                    return 1;
                case CompositionPredictionMode.Predict:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Builds the variation chooser with a parallel sub-parameter list: editors[i] belongs to
        /// choice i. Public builds get two choices, both with empty sub-parameters. Other builds
        /// get a "Define subset" switch under choice 1 and a third choice, "Codons", at position 2.
        /// That position is the one GetMutationMode and SetMutationMode use for
        /// VariationMode.codons.
        /// </summary>
        private static Parameter GetMutationModeParam()
        {
            var l = new List<string>(new[] { "None", "Read from fasta file" });
            var editors = new List<Parameters>(new[]
                {
                    new Parameters(),
                    BuildType.publicVersion ? new Parameters() : 
                    new Parameters(
                        new BoolWithSubParams("Define subset")
                        {
                            SubParamsTrue = new Parameters(new StringParam("Subset parse rule"))
                        }),
                });
            if (!BuildType.publicVersion)
            {
                l.Add("Codons");
                editors.Add(new Parameters());
            }
            return new SingleChoiceWithSubParams(
                "Variation mode")
                {
                    Values = l,
                    SubParams = editors,
                };
        }


        /// <summary>
        /// Collects the default modifications for the quantification filter: every position of
        /// "Oxidation (M)" first, then every position of "Acetyl (Protein N-term)".
        /// </summary>
        public static int[] GetSelectedVarMods(string[] mods)
        {
            var selectedVarMods = new List<int>();
            selectedVarMods.AddRange(GetSelectIndices(mods, "Oxidation (M)"));
            selectedVarMods.AddRange(GetSelectIndices(mods, "Acetyl (Protein N-term)"));
            return selectedVarMods.ToArray();
        }

        /// <summary>
        /// Returns every position where an entry equals the given string, using case-sensitive
        /// ordinal string.Equals, in ascending order. For example, list ["a", "b", "a"] with "a"
        /// gives [0, 2], and a name not in the list gives an empty array.
        /// </summary>
        public static int[] GetSelectIndices(string[] list, string strings)
        {
            // Any() on a string enumerates its characters, so this returns an empty array exactly
            // when the search string has no characters.
            if (!strings.Any())
            {
                return new int[0];
            }
            var r = new List<int>();

            for (int j = 0; j < list.Length; j++)
            {
                string s = list[j];
                if (s.Equals(strings))
                {
                    r.Add(j);
                }
            }

            return r.ToArray();
        }
    }
}
