/*
 * Writer identical to V000 except that it turns on verboseFasta.
 */
namespace DorleRaLibS.Domains.Peptides.Basic {
    public class DorleRaParamsWriterV001 : DorleRaParamsWriterV000 {
        public DorleRaParamsWriterV001(DorleRaParams mqpar) : base(mqpar) { verboseFasta = true;}
    }
}
