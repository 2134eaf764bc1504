/*
 * Input bundle for an intensity prediction: peptide, fragmentation type, precursor charge and mass
 * analyzer. print joins them into one readable line.
 */
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Fragment;

namespace MsLib.Predict.Intens
{
    public class PredParams
    {
        public PeptideInstance Peptide { get; set; }
        public FragmentationType FragType { get; set; }
        public int Charge { get; set; }
        public MsmsMassAnalyzer MassAnalyzer { get; set; }

        public string print()
        {
            return "Peptide: " + Peptide.Sequence + ", Fragmentation: " + FragType.Name + ", Charge: " + Charge + ", MassAnalyzer: " + MassAnalyzer.Name;
        }
    }


}
