/*
 * Categorizes dependent modifications, from unmodified through PTMs and amino-acid changes to
 * unknown.
 */
namespace DorleRaLibS.Domains.Peptides.Dependent
{
  public enum DepModType { Unmodified, MetalIonAdduct, LabelingReagent, Ptm, AminoAcidGain, AminoAcidLoss, CysteineMod, Unknown }
}
