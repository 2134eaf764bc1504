/*
 * Validates peak list and parameter files, converts any mzML input into an APL peak list, then
 * runs a search over the files and can also assemble proteins from the results. Start drives the
 * path: validation in CheckParamCheckListFiles, conversion through ConvertMzmlFile and GetOrder,
 * folder setup in Prepare, an optional reorder of the files, then a Searcher run. The Searcher is
 * kept in a field so that Stop can abort it from another caller while Start is still running.
 */
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Search;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLibS.Graph;
using MsLib.Search;
using MsLib.Util;
using MsLib.Work;
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;

namespace MsLib.Search
{
    public class SearchFileStandalone
    {
        /// <summary>
        /// Set only by Start, so Stop does nothing before a search has been started.
        /// </summary>
        private Searcher _searcher;

        /// <summary>
        /// Returns 1 if the input checks fail and 0 once the search, and the protein summary if
        /// asked for, have finished; the msmf array is rewritten in place with full paths and
        /// converted file names.
        /// </summary>
        public int Start(int nthreads, string[] msmf, string[] parf,
            string fixedSearchFolder, bool proteinSummary,
            double scoreThreshold,
            Action<string> status, Action<string> errMessage,
            CalculationType calculationType, bool useDotNetCore, bool profile)
        {
            // Expands parf to one entry per peak list file, so the later reorder can permute both
            // arrays with the same index order.
            if (CheckParamCheckListFiles(msmf, ref parf, ref fixedSearchFolder, errMessage) != 0) return 1;

            for (int i = 0; i < msmf.Length; i++)
            {
                if (Path.GetExtension(msmf[i])?.ToLower() == ".mzml")
                {
                    status?.Invoke("Convert mzml to apl: " + msmf[i]);
                    msmf[i] = ConvertMzmlFile(msmf[i]);
                }
            }

            // Paths are absolute after the check, so the first file's directory is the base
            // folder; a converted file sits beside its mzML, so the folder is the same either way.
            var infoFolder = Path.GetDirectoryName(msmf[0]);

            // The "search" subfolder is prepared even when a fixed search folder is given, though
            // the searcher then uses the fixed one.
            var dataFolder = Path.Combine(infoFolder, "search");

            Prepare(dataFolder, errMessage);

            int[] sortOrder = null;

            // If sorting throws, sortOrder stays null and both arrays keep the order they were
            // given in.
            try
            {
                sortOrder = AndromedaAnalysis.SortAplFiles(msmf);
            }
            catch (Exception)
            {
            }

            if (sortOrder != null)
            {
                parf = ArrayUtils.SubArray(parf, sortOrder);
                msmf = ArrayUtils.SubArray(msmf, sortOrder);
            }

            string searchFolder = fixedSearchFolder ?? dataFolder;

            status?.Invoke("Start Search.");

            _searcher = new Searcher(nthreads, searchFolder, parf, msmf, null, calculationType, useDotNetCore, profile);
            _searcher.Start();

            if (proteinSummary)
            {
                status?.Invoke("Assembling proteins");

                AndromedaAnalysis.AssembleProteins(infoFolder, msmf, scoreThreshold);
            }

            status?.Invoke("Done.");
            return 0;
        }


        public void Stop()
        {
            _searcher?.Abort();
        }

        /// <summary>
        /// Checks the inputs in a fixed order and returns 1 after reporting the first problem. The
        /// counts must match unless there is exactly one parameter file, which is then copied to
        /// every peak list: three peak lists and one .apar become three copies of that path. Peak
        /// lists must exist and end in .mzml or .apl, and parameter files must end in .apar, with
        /// the case ignored. Paths are replaced by full paths in the arrays passed in.
        /// </summary>
        private static int CheckParamCheckListFiles(string[] peakListFiles, ref string[] paramFiles,
            ref string fixedSearchFolder,
            Action<string> errMessage)
        {
            if (peakListFiles.Length != paramFiles.Length && !(paramFiles.Length == 1))
            {
                errMessage("Please specify either the same number of peak list files and parameter files or only a single parameter file.");
                return 1;
            }

            for (int i = 0; i < peakListFiles.Length; i++)
            {
                peakListFiles[i] = Path.GetFullPath(peakListFiles[i]);
                if (!File.Exists(peakListFiles[i]))
                {
                    errMessage("PeakList file " + peakListFiles[i] + " does not exist");
                    return 1;
                }

                string ext = Path.GetExtension(peakListFiles[i]).ToLower();
                if (ext != ".mzml" && ext != ".apl")
                {
                    errMessage("Unrecognized extension " + ext + " in peakList file " + peakListFiles[i]);
                    return 1;
                }
            }

            for (int i = 0; i < paramFiles.Length; i++)
            {
                paramFiles[i] = Path.GetFullPath(paramFiles[i]);
                if (!File.Exists(paramFiles[i]))
                {
                    errMessage("Parameter file " + paramFiles[i] + " does not exist");
                    return 1;
                }

                string ext = Path.GetExtension(paramFiles[i]).ToLower();
                if (ext != ".apar")
                {
                    errMessage("Unrecognized extension " + ext + " in parameter file " + paramFiles[i]);
                    return 1;
                }
            }

            // Only reachable with a single parameter file, because a count mismatch with more
            // files was already rejected above.
            if (paramFiles.Length != peakListFiles.Length)
            {
                Array.Resize(ref paramFiles, peakListFiles.Length);
                for (int i = 1; i < peakListFiles.Length; i++)
                {
                    paramFiles[i] = paramFiles[0];
                }
            }


            if (fixedSearchFolder != null)
            {
                fixedSearchFolder = Path.GetFullPath(fixedSearchFolder);
                if (!Directory.Exists(fixedSearchFolder))
                {
                    errMessage("Specified folder " + fixedSearchFolder + " does not exist");
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Errors from creating the folder go to errMessage rather than being thrown, so Start
        /// carries on afterwards.
        /// </summary>
        private static void Prepare(string folder, Action<string> errMessage)
        {
            if (Directory.Exists(folder))
            {
                AndromedaAnalysis.CheckSearchFolder(folder);
            }

            // Existence is tested again after the check, so the folder is created if it is absent
            // at this point.
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception e)
                {
                    errMessage(e.Message);
                }
            }
        }

        /// <summary>
        /// Writes the MS2 spectra of an mzML file to a new APL file whose name is the full mzML
        /// name plus ".apl", for example "run.mzML" becomes "run.mzML.apl", and returns that path.
        /// </summary>
        private static string ConvertMzmlFile(string mzmlFile)
        {
            var mzml = new MzMl(mzmlFile);

            string aplFile = mzmlFile + ".apl";

            string mzmlFileName = Path.GetFileName(mzmlFile);
            using (StreamWriter writer = new StreamWriter(aplFile))
            {
                AplBuffer buffer = new AplBuffer();

                // Spectra are written in ascending precursor mass order, and a scan with unknown
                // charge is written twice, once as charge 2 and once as charge 3.
                var order = GetOrder(mzml);

                for (int i = 0; i < order.Length; i++)
                {
                    var sortKeyMass = order[i];
                    var title = "RawFile: " + mzmlFileName + " Index: " + sortKeyMass.Ind + " Precursor: " + 0;

                    Spectrum spectrum = mzml.GetSpectrumFromScanNum(sortKeyMass.Ind);
                    AplParser.WriteBlock(buffer, sortKeyMass.Mz, sortKeyMass.FragType,
                        sortKeyMass.Charge, title, spectrum.Masses, spectrum.Intensities);

                    // Empties the buffer into the writer every 1000 spectra (at i = 1000, 2000 and
                    // so on), so the whole file is not held in memory; the final flush after the
                    // loop writes the remainder.
                    if ((i % 1000) == 0 && i > 0)
                    {
                        buffer.Flush(writer);
                    }
                }
                buffer.Flush(writer);


                writer.Flush();
            }
            return aplFile;
        }


        /// <summary>
        /// Builds one sort key per MS2 scan with a nonzero precursor m/z, computing mass as charge
        /// times (m/z minus proton mass), and returns them sorted by that mass. For m/z 500 and
        /// charge 2 this gives 2 × (500 − massProton), which is about 998.
        /// </summary>
        private static SortKeyMass[] GetOrder(MzMl mzml)
        {
            var keyMasses = new List<SortKeyMass>();
            for (int i = mzml.GetFirstSpectrumNumber(); i <= mzml.GetLastSpectrumNumber(); i++)
            {
                var scanHeader = mzml.GetScanHeader(i);
                if (scanHeader.ScanType != ScanType.Ms2) continue;
                double precursorMz = scanHeader.PrecursorMz;
                if (precursorMz == 0) continue;//Non fragmented spectrum  
                FragmentationTypeEnum fragType = scanHeader.FragmentationType;
                int charge = scanHeader.PrecursorCharge;
                // A charge of zero or less is treated as unknown, so both charge 2 and charge 3
                // candidates are added for the same scan index.
                if (charge <= 0)
                {
                    keyMasses.Add(new SortKeyMass()
                    {
                        Mz = precursorMz,
                        Mass = 2 * (precursorMz - Molecule.massProton),
                        Charge = 2,
                        FragType = fragType,
                        Ind = i,
                    });
                    keyMasses.Add(new SortKeyMass()
                    {
                        Mz = precursorMz,
                        Mass = 3 * (precursorMz - Molecule.massProton),
                        Charge = 3,
                        FragType = fragType,
                        Ind = i,
                    });
                }
                else
                {
                    keyMasses.Add(new SortKeyMass()
                    {
                        Mz = precursorMz,
                        Mass = charge * (precursorMz - Molecule.massProton),
                        Charge = charge,
                        FragType = fragType,
                        Ind = i,
                    });
                }
            }
            var order = keyMasses.ToArray();
            Array.Sort(order);
            return order;
        }
    }

    /// <summary>
    /// Orders keys by neutral mass alone; Mz, Charge, FragType and Ind carry what is needed to
    /// write the spectrum block.
    /// </summary>
    public class SortKeyMass : IComparable<SortKeyMass>
    {
        public double Mz { get; set; }
        public double Mass { get; set; }
        public int Charge { get; set; }
        public int Ind { get; set; }
        public FragmentationTypeEnum FragType { get; set; }
        public int CompareTo(SortKeyMass other)
        {
            return Mass.CompareTo(other.Mass);
        }
    }


    /// <summary>
    /// Same as SortKeyMass without mass or charge, and ordered by precursor m/z instead.
    /// </summary>
    public class SortKeyMass3 : IComparable<SortKeyMass3>
    {
        public double Mz { get; set; }
        public int Ind { get; set; }
        public FragmentationTypeEnum FragType { get; set; }
        public int CompareTo(SortKeyMass3 other)
        {
            return Mz.CompareTo(other.Mz);
        }
    }
}
