/*
 * Label-free quantification modes: None, Lfq, or Lfq20.
 */
namespace MsLib.Data.Protein
{
    public enum LfqMode
    {
        None,
        Lfq,
        Lfq20
    }
}
