using System;
using MsLib.Analyzer;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Search;

namespace DorleRaLibS.Graph
{
    /// <summary>
    /// An MS/MS scan as the spectrum viewer shows it: its spectrum, how it was measured, the
    /// settings to annotate it with and its best and second-best peptide hits.
    /// </summary>
    [Serializable]
    public class SpectrumInfo
    {
        public int ScanNumber { get; set; }
        public bool IsCrosslink { get; set; }
        public MsmsSpectrum spectrum;
        public MsmsMassAnalyzer MassAnalyzer { get; set; }
        public FragmentationType FragmentationType { get; set; }
        public FragmentSpectrumSettings FragmentSpectrumSettings { get; set; }
        public string RawFileName { get; set; }
        public string RawFilePath { get; set; }
        public string CombinedPath { get; set; }
        public string[] FixedModifications { get; set; }
        public PeptideHit MainHit { get; set; }
        public PeptideHit SecondPeptideHit { get; set; }
    }

    /// <summary>
    /// A peptide identified in an MS/MS scan, with the proteins and genes it belongs to.
    /// </summary>
    [Serializable]
    public class PeptideHit
    {
        public PeptideHit(string sequence, MsmsHit hit, string[] fixedModifications)
        {
            Sequence = sequence;
            Hit = hit;
            FixedModifications = fixedModifications;
        }

        public string Sequence { get; }
        public MsmsHit Hit { get; }
        public string[] FixedModifications { get; }
        public string[] ProteinIDs { get; set; }
        public string[] ProteinNames { get; set; }
        public string[] GeneNames { get; set; }
    }
}
