/*
 * Three ways to derive an intensity, two by maximum and one by total sum.
 */
namespace DorleRaLibS.Domains.Peptides.Neucode
{
    public enum NeucodeIntensityMode { MaxElutionMaxIso, MaxElution, TotalSum }
}
