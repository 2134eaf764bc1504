// Stands in for BaseLibS's FragmentationTypeEnum: how the precursor of an MSn scan was fragmented.
namespace BaseLibS.Ms {
    public enum FragmentationTypeEnum { Unknown, Cid, Hcd, Etd, Etcid, Ethcd, Pqd, Uvpd, Ecd, TIMS }
}
