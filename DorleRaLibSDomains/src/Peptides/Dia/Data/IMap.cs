/*
 * An indexed collection whose entries each carry retention and mobility indices and a pair of int
 * arrays.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public interface IMap
  {
    int Count { get; }
    int GetRtIndAt(int ind);
    int GetImsIndAt(int ind);
    (int[], int[]) GetValueAt(int ind);
    void Dispose();
  }
}
