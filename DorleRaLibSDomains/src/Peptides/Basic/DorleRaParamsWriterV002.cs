/*
 * Writer like V001 that also turns on verboseIsobaricLabels.
 */
namespace DorleRaLibS.Domains.Peptides.Basic {
    public class DorleRaParamsWriterV002 : DorleRaParamsWriterV001 {
        public DorleRaParamsWriterV002(DorleRaParams mqpar) : base(mqpar) { verboseIsobaricLabels = true;}
    }
}
