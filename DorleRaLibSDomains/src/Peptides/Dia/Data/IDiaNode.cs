/*
 * Abstract peak profile node that also exposes its fragment peaks as m/z and intensity pairs.
 */
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
public abstract class IDiaNode : AbstractPeakProfileSimple {
    public abstract (double mz, float intensity)[] FragmentPeaks { get; }
}
}
