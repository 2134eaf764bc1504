/*
 * Runs the cross-link database search for cleavable cross-linkers over prepared pairs of parameter
 * and peak-list files, with each parallel job taking every jobCount-th pair starting at its own
 * jobIndex. SearchFileCrosslink always searches the MS2 pairs, and for the MS3-cleavable type it
 * also searches the MS3 pairs afterwards. Each pair goes through SearchFile, which reads the
 * parameters, checks the fixed modifications and then picks one of two GoProtein overloads. MS2
 * pairs go to the filtering overload, which reads the cross-link settings from the run parameters;
 * MS3 pairs go to the plain search. Both overloads open a protein set, a peptide set and a
 * modified-peptide set, run the search and then dispose them.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using mqpeptides = DorleRaLibS.Domains.Peptides;
using MsLib.Data.Peptide;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BaseLibS.Num.Vector;
using MsLib.Data.Protein;
using MsLib.Search.Crosslink;
using MsLib.Data.ModPep;
using BaseLibS;
using BaseLibS.Ms;
using BaseLibS.Ms.Data;
using BaseLibS.Ms.Data.Protein;

namespace DorleRaLibS.Domains.Peptides.Cross {
   static class MsCleavableSearchCross {

      /// <summary>
      /// Subfolder names under the cross-link Andromeda folder that hold the MS3 and the MS2
      /// parameter and peak-list files.
      /// </summary>
      private const string AplFilesMs3 = "ms3aplfiles";
      private const string AplFilesMs2 = "aplfiles";
      private static PrecursorMassDeterminationApproach precursorMassDetermination
         = PrecursorMassDeterminationApproach.DeltaMassBased; //if old

      private static int TopNForIntensityBasedApproach = 3; // only for old PrecursorMassDeterminationApproach
      private static int NumSignaturePeaks = 4;
      /// <summary>
      /// Passed as the signature-peak tolerance argument of SearchAplFileCleavable in the filtering
      /// search.
      /// </summary>
      private const double SignaturePeakMassTolerance = 0.03;

      internal static void SearchFileCrosslink( string searchFolder, string combinedFolder,
                                                int jobIndex, int jobCount, int delay, DorleRaParams mqpar,
                                                CrossLinkingType cltyp) {
         // Start search: cycle through aplFiles
         AndromedaAnalysis.EnsureFolder(searchFolder);
         string parentFolder = Path.Combine( combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
         AndromedaAnalysis.GetAparAplFiles( Path.Combine( parentFolder, AplFilesMs2), out var parFilesMs2, out var aplFilesMs2);
         // Example: with jobIndex 1 and jobCount 3 this job handles pairs 1, 4, 7 and so on, so
         // jobs with distinct indices 0 to jobCount-1 together cover every pair exactly once.
         for (int j = jobIndex; j < parFilesMs2.Length; j += jobCount) {
            Thread.Sleep(delay); //avoid lock conflict in case of parallelization
            // The false flag routes MS2 pairs to the filtering GoProtein overload.
            SearchFile(searchFolder, parFilesMs2[j], aplFilesMs2[j], delay, combinedFolder, false, mqpar);
         }

         // The MS3 pass runs only after the MS2 pass, and only for the MS3-cleavable type.
         if (cltyp.Equals(CrossLinkingType.MS3cleavable)) {
            AndromedaAnalysis.GetAparAplFiles( Path.Combine( parentFolder, AplFilesMs3), out var parFilesMs3, out var aplFilesMs3);
            for (int j = jobIndex; j < parFilesMs3.Length; j += jobCount) {
               Thread.Sleep(delay); //avoid lock conflict in case of parallelization
               // The true flag routes MS3 pairs to the plain GoProtein overload, which builds its
               // own PeptideListController.
               SearchFile(searchFolder, parFilesMs3[j], aplFilesMs3[j], delay, combinedFolder, true, mqpar);
            }
         }
      }

      private static void SearchFile( string searchFolder, string parFile, string aplFile,
                                     int delay, string combinedFolder, bool isMs3Cleavable, DorleRaParams mqpar) {
         // All search settings, including the FASTA files and decoy mode, come from the parameter
         // file of this pair.
         AndromedaParams sp = new AndromedaParams( parFile);
         AndromedaAnalysis.CheckFixedModifications( sp.FixedModifications);
         // This pause comes on top of the pause in the calling loop.
         if (delay > 0) {
            Thread.Sleep(delay);
         }
         if (isMs3Cleavable) {
            PeptideListController plc = new PeptideListController( searchFolder);
            GoProtein( sp, aplFile, plc, combinedFolder);
         } else {
            GoProtein( sp, aplFile, combinedFolder, false, searchFolder, mqpar);
         }
      }


      /// <summary>
      /// start Andromeda
      /// </summary>
      private static void GoProtein( AndromedaParams sp, string aplFileName, PeptideListController plc, string combinedFolder) {
         // The decoy strategy is derived from the decoy mode and the special amino acids in the
         // parameters.
         ProteinSet proteinSet = plc.GetProteinSet(sp.FastaFiles, sp.FastaFilesPg,
                                                   ProteinUtil.GetDecoyStrategy( sp.DecoyModeEnum, sp.SpecialAas),
                                                   sp.IncludeContaminants, sp.DisableMd5);
         PeptideSet peptideSet = new PeptideSet( CrosslinkUtils.GetPeptideSetFolder( combinedFolder));
         peptideSet.Init();
         ModifiedPeptideSet modPepSet = new ModifiedPeptideSet( CrosslinkUtils.GetModPeptideSetFolder( combinedFolder));
         modPepSet.Init();
         // The last argument is true here, while the noncleavable search passes false in the same
         // position.
         AndromedaAnalysis.SearchAplFile( aplFileName, peptideSet, modPepSet, sp, proteinSet, false, 1, true);
         // All three sets are released only after the search has returned.
         proteinSet.Dispose();
         peptideSet.Dispose();
         modPepSet.Dispose();
      }

      /// <summary>
      /// with filtering
      /// </summary>
      private static void GoProtein( AndromedaParams sp, string aplFileName, string combinedFolder, bool isMs3Cleavable, string searchFolder, DorleRaParams mqpar) {
         CombinedData combinedData = new CombinedData( combinedFolder);
         GroupParams[] groups = mqpar.groups;
         // The cross-link settings come from a single group, at the index returned by
         // GetCrosslinkGroupFirstIndex, so mqpar.groups must contain that index.
         GroupParams group = groups[CrosslinkUtils.GetCrosslinkGroupFirstIndex( groups)];
         int maxDiSaturated = group.crosslinkMaxDiSaturated;
         int maxDiUnsaturated = group.crosslinkMaxDiUnsaturated;

         PeptideListController plc = new PeptideListController( searchFolder);
         ProteinSet proteinSet = plc.GetProteinSet(sp.FastaFiles, sp.FastaFilesPg,
                                                   ProteinUtil.GetDecoyStrategy( sp.DecoyModeEnum, sp.SpecialAas),
                                                   sp.IncludeContaminants, sp.DisableMd5);
         PeptideSet peptideSet = new PeptideSet( CrosslinkUtils.GetPeptideSetFolder( combinedFolder));
         peptideSet.Init();
         ModifiedPeptideSet modPepSet = new ModifiedPeptideSet( CrosslinkUtils.GetModPeptideSetFolder( combinedFolder));
         modPepSet.Init();

         CrosslinkMode mode = group.CrosslinkMode;
         // oneLink is true for exactly the five cleavable modes listed.
         bool oneLink = mode == CrosslinkMode.Cleavable ||
                        mode == CrosslinkMode.CleavableHighRes ||
                        mode == CrosslinkMode.CleavableStub ||
                        mode == CrosslinkMode.CleavableStubHighRes ||
                        mode == CrosslinkMode.CleavableStubHighResHighAcc;
         // For every other mode the set stays null and is passed to the search as null.
         HashSet<int> identifiedProteinHashSet = null;
         if (oneLink) {
            identifiedProteinHashSet = CrosslinkUtils.GetIdentifiedProteins( combinedData, mqpar);
         }

         // Filtered results are written to a separate folder, which is created if it does not
         // exist yet.
         PeptideSet filteredPeptideSet = new PeptideSet( CrosslinkUtils.GetFilteredPeptideSetFolder( combinedFolder));
         Directory.CreateDirectory( CrosslinkUtils.GetFilteredPeptideSetFolder( combinedFolder));
         // SearchFile calls this overload only with isMs3Cleavable false. Length limits, the
         // di-saturated and di-unsaturated limits, the intra-protein restriction and the
         // identified proteins all come from the chosen group and mqpar.
         AndromedaAnalysis.SearchAplFileCleavable( aplFileName, peptideSet, filteredPeptideSet, modPepSet, sp, proteinSet, false,
                                                   1, SignaturePeakMassTolerance, maxDiUnsaturated, maxDiSaturated, mqpar.minPepLen,
                                                   group.minPairedPepLenXl, isMs3Cleavable, group.crosslinkOnlyIntraProtein,
                                                   identifiedProteinHashSet, mode, mqpar.CalculationType, mqpar.useDotNetCore,
                                                   mqpar.profilePerformance, combinedFolder, mqpar.ProcessFolder);
         // The filtered peptide set is not among the sets disposed here.
         proteinSet.Dispose();
         peptideSet.Dispose();
         modPepSet.Dispose();
      }

   }
}
