/*
 * Runs the noncleavable cross-link search, and a search of secpep files, over pairs of parameter
 * and peak-list files. Each job takes every jobCount-th pair starting at jobIndex. Both entry
 * points send each pair through SearchFile, which parses the parameter file, checks the fixed
 * modifications, optionally sleeps and then calls GoProtein. GoProtein opens the protein, peptide
 * and modified-peptide sets, searches the peak list and disposes all three sets afterwards.
 */
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using mqpeptides = DorleRaLibS.Domains.Peptides;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Search.Crosslink;
using System.IO;
using System.Threading;

namespace DorleRaLibS.Domains.Peptides.Cross {
   public class NoncleavableSearchCross {
      /// <summary>
      /// The subfolder under the cross-link Andromeda folder that holds the parameter and peak-list
      /// pairs.
      /// </summary>
      private const string AplFiles = "aplfiles";

      internal static void SearchFileCrosslink( string searchFolder, string combinedFolder,
                                                int jobIndex, int jobCount, int delay,
                                                CalculationType calculationType) {
         // Start search: cycle through aplFiles
         AndromedaAnalysis.EnsureFolder(searchFolder);
         string parentFolder = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
         string[] parFiles, aplFiles;
         AndromedaAnalysis.GetAparAplFiles(Path.Combine(parentFolder, AplFiles), out parFiles, out aplFiles);
         // Example: with jobIndex 0 and jobCount 2 this job searches pairs 0, 2, 4 and so on,
         // leaving the odd-numbered pairs to the job with index 1.
         for (int j = jobIndex; j < parFiles.Length; j += jobCount) {
            Thread.Sleep(delay); //avoid lock conflict in case of parallelization
            SearchFile(searchFolder, parFiles[j], aplFiles[j], delay, combinedFolder);
         }
      }

      public static void SecpepSearchFile( string searchFolder, string combinedFolder,
                                           int jobIndex, int jobCount, int delay,
                                           CalculationType calculationType) {
         // The out arguments come back in the order peak lists then parameters, and the loop
         // indexes both lists in step, so they must have matching order and length.
         AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var aplFiles, out var parFiles, true);
         for (int j = jobIndex; j < parFiles.Count; j += jobCount) {
            Thread.Sleep(delay); //avoid lock conflict in case of parallelization
            SearchFile(searchFolder, parFiles[j], aplFiles[j], delay, combinedFolder);
         }
      }

      /// <summary>
      /// main entry for search
      /// </summary>
      private static void SearchFile( string searchFolder, string parFile, string aplFile, int delay, string combinedFolder) {
         // The parameter file is parsed into AndromedaParams before the shared search path.
         SearchFile( searchFolder, new AndromedaParams( parFile), aplFile, delay, combinedFolder);
      }

      private static void SearchFile( string searchFolder, AndromedaParams param, string aplFile, int delay, string combinedFolder) {
         // Fixed modifications are checked before the delay and before any sets are opened.
         AndromedaAnalysis.CheckFixedModifications( param.FixedModifications);
         if ( delay > 0) {
            Thread.Sleep( delay);
         }
         PeptideListController plc = new PeptideListController( searchFolder);
         GoProtein( param, aplFile, plc, combinedFolder);
      }

      /// <summary>
      /// start Andromeda
      /// </summary>
      private static void GoProtein( AndromedaParams sp, string aplFileName, PeptideListController plc, string combinedFolder) {
         ProteinSet proteinSet = plc.GetProteinSet(sp.FastaFiles, sp.FastaFilesPg,
                                                   ProteinUtil.GetDecoyStrategy( sp.DecoyModeEnum, sp.SpecialAas),
                                                   sp.IncludeContaminants, sp.DisableMd5);
         PeptideSet peptideSet = new PeptideSet( CrosslinkUtils.GetPeptideSetFolder( combinedFolder));
         peptideSet.Init();
         ModifiedPeptideSet modPepSet = new ModifiedPeptideSet( CrosslinkUtils.GetModPeptideSetFolder( combinedFolder));
         modPepSet.Init();
         // The last argument is false here, while the MS3 path of the cleavable search passes true
         // in the same position.
         AndromedaAnalysis.SearchAplFile( aplFileName, peptideSet, modPepSet, sp, proteinSet, false, 1, false);
         // The sets are released only after SearchAplFile has returned.
         proteinSet.Dispose();
         peptideSet.Dispose();
         modPepSet.Dispose();
      }
   }
}
