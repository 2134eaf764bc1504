using System;
using System.Collections.Generic;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.Matching;
using DorleRaLibS.Domains.Peptides.Work;
using QueueingSystem;
using Deisotoping = DorleRaLibS.Domains.Peptides.Work.Deisotoping;
using DeisotopingTims = DorleRaLibS.Domains.Peptides.Work.DeisotopingTims;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    public partial class WorkflowModel
    {
        /// <summary>
        /// The workers in the order their inputs and outputs in the raw files' folders and the
        /// combined folder require. Steps of a branch are added only when the parameters switch the
        /// branch on; a step whose engine method skips the files it does not apply to runs always.
        /// </summary>
        partial void AddJobs(List<WorkDispatcher> jobs, ExecutionParams epar)
        {
            DorleRaParams p = mqpar;
            Func<CombinedRunInfo> runInfo = () => ReadRunInfo(p);
            string searchFolder = p.GetSearchFolder();
            bool hasTims = DorleRaTasks.CheckHasTims(p);
            bool hasNonTims = DorleRaTasks.CheckHasNonTims(p);
            bool hasDia = p.HasDia;
            bool hasQuantOnly = DorleRaTasks.CheckHasQuantificationOnlyFiles(p);
            bool isCustomQuant = p.customProteinQuantification;
            // Each task of a per-file step runs BatchSize files when the parameters ask for it.
            Func<DorleRaWorkDispatcher, DorleRaWorkDispatcher> perFile =
                job => p.BatchSize > 1 ? new BatchWrapper(job, p.BatchSize, epar) : job;

            // Combined folder, tests of the input files, and the task counts per file
            jobs.Add(new InitializeWorkflow(epar));
            if (!hasDia)
            {
                jobs.Add(new ConfigureCombinedFolder(epar));
            }
            jobs.Add(perFile(new RawFileTester(epar)));
            if (p.NeedsFasta)
            {
                jobs.Add(new FastaFileTester(epar));
            }
            jobs.Add(perFile(new AssembleRunInfo(epar)));
            jobs.Add(new FinishAssemblingRunInfo(epar));

            // Features: peaks, isotope patterns and label multiplets
            if (hasTims)
            {
                jobs.Add(new FeatureDetectionTims(epar, runInfo));
                jobs.Add(new FeatureDetectionTimsMatchSlices(epar, runInfo));
                jobs.Add(new FeatureDetectionTimsCluster(epar, runInfo));
                jobs.Add(new FeatureDetectionTimsCreatePeaks(epar, runInfo));
                jobs.Add(new DeisotopingTims(epar, runInfo));
                jobs.Add(perFile(new CalcPeakPropertiesTims(epar)));
            }
            if (hasNonTims)
            {
                if (p.HasBackgroundSubtraction)
                {
                    jobs.Add(new BackgroundSubtraction(epar, runInfo, true));
                }
                jobs.Add(new FeatureDetection(epar, runInfo, true));
                jobs.Add(new Deisotoping(epar, runInfo, true));
                jobs.Add(perFile(new CalcPeakProperties(epar)));
            }
            jobs.Add(perFile(new MassCalculator(epar)));
            if (p.compositionPrediction == CompositionPredictionMode.Train)
            {
                jobs.Add(perFile(new CompositionPredictionTrain(epar)));
            }
            if (p.compositionPrediction == CompositionPredictionMode.Predict)
            {
                jobs.Add(perFile(new CompositionPredictionPredict(epar)));
            }
            jobs.Add(new ErrorCorrection(epar));

            // Sequence database of the searches
            jobs.Add(new SearchPreparation(epar));

            if (hasDia)
            {
                AddDiaJobs(jobs, epar, runInfo, p.groups.Length);
            }
            else
            {
                // First search, mass recalibration and the main search
                if (hasNonTims)
                {
                    jobs.Add(perFile(new MsmsPreparation(epar, true)));
                }
                if (hasTims)
                {
                    jobs.Add(new MsmsPreparationTimsSplit(epar));
                    jobs.Add(new MsmsPreparatoionTimsCombine(epar));
                }
                jobs.Add(hasTims ? (WorkDispatcher)new CombineFilesTims(epar) : new CombineFiles(epar));
                jobs.Add(new CombinedSearcher(epar, searchFolder, true));
                jobs.Add(new ResultReaderForRecalibration(epar));
                jobs.Add(perFile(new MassRecalibration(epar)));
                if (hasQuantOnly)
                {
                    jobs.Add(perFile(new QuantOnlyRecalibration(epar)));
                }
                jobs.Add(perFile(hasTims ? (DorleRaWorkDispatcher)new MsmsPreparationMainTims(epar) : new MsmsPreparationForMainSearch(epar)));
                jobs.Add(hasTims ? (WorkDispatcher)new CombineFilesTims(epar) : new CombineFiles(epar));
                jobs.Add(new CombinedSearcher(epar, searchFolder, false));

                // Search results, PEP and FDR
                jobs.Add(new PrepareReverse(epar));
                jobs.Add(new ResultsReader(epar));
                jobs.Add(new ResultsReaderFinish(epar));
                jobs.Add(new PepCalculation(epar));
                jobs.Add(new FdrFilter(epar));
                jobs.Add(perFile(new IdentificationFilter(epar, hasTims)));
                if (p.secondPeptide)
                {
                    jobs.Add(perFile(hasTims ? (DorleRaWorkDispatcher)new SecPepMsmsGeneratorTims(epar) : new SecPepMsmsGenerator(epar)));
                    jobs.Add(hasTims ? (WorkDispatcher)new SecpepCombineFilesTims(epar) : new SecpepCombineFiles(epar));
                }
                // The TIMS second peptide workers write no peak lists (secpepFiles), so nothing is searched.
                if (p.secondPeptide && !hasTims)
                {
                    jobs.Add(new SecpepSearcher(epar, searchFolder));
                    jobs.Add(perFile(new ResultsReaderSp(epar)));
                    jobs.Add(perFile(new ResultsReaderSpFinish(epar)));
                    jobs.Add(new FdrFilterSp(epar));
                    jobs.Add(perFile(new IdentificationFilterSp(epar)));
                }
                if (p.HasCrosslink)
                {
                    AddCrosslinkJobs(jobs, epar, searchFolder, perFile, p.secondPeptide);
                }
                if (p.deNovoSequencing)
                {
                    jobs.Add(new DenovoSequencer(epar));
                    jobs.Add(perFile(new DenovoFinish(epar)));
                }
                if (p.massDifferenceSearch)
                {
                    jobs.Add(perFile(new MassDifferenceFinder(epar)));
                }
                jobs.Add(perFile(new CopyIdentifications(epar)));
            }

            // Matching between runs
            if (p.matchBetweenRuns)
            {
                jobs.Add(new RtAlign(epar));
                if (hasTims)
                {
                    jobs.Add(new IonMobilityAlign(epar));
                }
                jobs.Add(new BetweenRunsMatch1(epar, p.TotalMaxCharge));
                jobs.Add(new BetweenRunsMatch2(epar));
                jobs.Add(new BetweenRunsMatch3(epar));
                jobs.Add(new BetweenRunsMatch4(epar));
                if (p.matchBetweenRunsFdr)
                {
                    jobs.Add(perFile(new MatchingBetweenRunsFdr(epar)));
                }
            }

            // Quantification of the features
            jobs.Add(perFile(new ReQuantifier(epar)));
            jobs.Add(perFile(new ReporterIonQuant(epar)));
            if (p.HasNeuCode)
            {
                // The NeuCode offset is taken from the multiplets' identifications of the main search.
                jobs.Add(perFile(new NeucodeRecalibration(epar)));
                jobs.Add(perFile(new NeucodeQuantification(epar)));
            }
            if (p.isotopeCalc)
            {
                jobs.Add(perFile(new IsotopeCalc(epar)));
            }

            // Proteins
            jobs.Add(new PrepareProteinAssembly(epar));
            jobs.Add(new ProteinAssembler(epar));
            jobs.Add(new UPeptideAssembler(epar));
            jobs.Add(new FinishProteinAssembly(epar));
            jobs.Add(perFile(new UpdateIdentifications(epar)));
            // The complexity of each run counts its identified features and MS/MS scans.
            jobs.Add(perFile(new ComplexityCalculator(epar)));

            // Dependent peptides
            if (p.dependentPeptides)
            {
                jobs.Add(perFile(new DependentPeptide(epar)));
                jobs.Add(new DependentCalculator(epar));
                jobs.Add(new DependentPeptideHistogram(epar));
                jobs.Add(new DependentPeptidePep(epar));
                jobs.Add(new DependentPeptideApplyFdr(epar));
                jobs.Add(perFile(new DependentExtendedPeptide(epar)));
                jobs.Add(perFile(new DependentRequantification(epar)));
                jobs.Add(new DependentProteinGroups(epar));
            }

            // Protein quantification
            if (p.HasLfq)
            {
                jobs.Add(new LfqPreparation(epar));
                if (p.HasLfq20)
                {
                    jobs.Add(new Lfq20Preparation(epar));
                }
                for (int lfqInd = 0; lfqInd < p.LfqGroupCount; lfqInd++)
                {
                    // Quantification reads the normalization coefficients (lfqNorm_i) and writes
                    // one part per task (tmpLfq_j), which collecting joins.
                    jobs.Add(new LfqNorm(epar, lfqInd));
                    jobs.Add(new LfqQuant(epar, lfqInd, false));
                    jobs.Add(new LfqCollect(epar, lfqInd, false));
                    if (isCustomQuant)
                    {
                        jobs.Add(new LfqQuant(epar, lfqInd, true));
                        jobs.Add(new LfqCollect(epar, lfqInd, true));
                    }
                }
            }
            if (p.ibaq)
            {
                jobs.Add(new IbaqWorker(epar));
            }
            if (p.top3)
            {
                jobs.Add(new TopNQuant(epar));
            }

            // Tables in combined/txt
            jobs.Add(new PrepareTable(epar, hasTims, hasDia));
            jobs.Add(new WriteTable(epar, (hasTims ? 15 + 5 * epar.Nfiles : 18 + 6 * epar.Nfiles), hasTims));
            jobs.Add(new FinishTable(epar, hasTims));
        }

        /// <summary>
        /// DIA runs are searched against the spectrum libraries instead: windows, libraries, three
        /// rounds of library search with retention time prediction between them, machine-learned
        /// scores and the quantification of the matches.
        /// </summary>
        private static void AddDiaJobs(List<WorkDispatcher> jobs, ExecutionParams epar, Func<CombinedRunInfo> runInfo, int ngroups)
        {
            jobs.Add(new DiaPrep0(epar, ngroups));
            jobs.Add(new DiaPrep1(epar, ngroups));
            jobs.Add(new DiaPrep2(epar, runInfo));
            // The combined settings take a DIA group's variable mods from the ".mods" files DiaPrep2 writes.
            jobs.Add(new ConfigureCombinedFolder(epar));
            jobs.Add(new DiaLibrarySearch1(epar));
            jobs.Add(new DiaRtTrain(epar, 0));
            jobs.Add(new DiaRtPrediction(epar, runInfo, 0));
            jobs.Add(new DiaLibrarySearch2(epar));
            jobs.Add(new DiaRtTrain(epar, 1));
            jobs.Add(new DiaRtPrediction(epar, runInfo, 1));
            jobs.Add(new DiaLibrarySearch3(epar));
            jobs.Add(new DiaGlobalMl1(epar));
            jobs.Add(new DiaGlobalMl2(epar));
            jobs.Add(new DiaPrepareQuant(epar));
            jobs.Add(new DiaProcessQuantMatches(epar));
        }

        /// <summary>
        /// The crosslink search beside the linear one, with its own peak lists, results, FDR and,
        /// as the cross-link table reads them, second peptides when these are searched.
        /// </summary>
        private static void AddCrosslinkJobs(List<WorkDispatcher> jobs, ExecutionParams epar, string searchFolder,
            Func<DorleRaWorkDispatcher, DorleRaWorkDispatcher> perFile, bool secondPeptide)
        {
            jobs.Add(new PrepareCrosslinkSearch(epar, searchFolder));
            jobs.Add(new CombineFilesCrosslink(epar));
            jobs.Add(new CombinedSearcherCrosslink(epar, searchFolder));
            jobs.Add(perFile(new ResultsReaderCross(epar)));
            jobs.Add(perFile(new ResultsReaderCrossFinish(epar)));
            jobs.Add(new FdrFilterXl(epar));
            jobs.Add(perFile(new IdentificationFilterXl(epar)));
            if (!secondPeptide)
            {
                return;
            }
            jobs.Add(perFile(new SecPepMsmsGeneratorCross(epar)));
            jobs.Add(new SecpepCombineFileCrosss(epar));
            jobs.Add(new SecpepSearcherCross(epar, searchFolder));
            jobs.Add(perFile(new ResultsReaderSpCross(epar)));
            jobs.Add(perFile(new ResultsReaderSpCrossFinish(epar)));
            jobs.Add(new FdrFilterSpCross(epar));
            jobs.Add(perFile(new IdentificationFilterSpCross(epar)));
        }
    }
}
