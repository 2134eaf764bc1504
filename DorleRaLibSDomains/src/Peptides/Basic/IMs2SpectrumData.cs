/*
 * Declares a minimal MS/MS spectrum source; IServerSessionProxy has both members with identical
 * signatures.
 */
using DorleRaLibS.Graph;

namespace DorleRaLibS.Domains.Peptides.Basic
{
  public interface IMs2SpectrumData
  {
    SpectrumInfo ProvideMs2Data(int settingsSelectedFileIndex, bool positive, int first);
    int GetMs2Count(int selectedFileIndex, bool positive);
  }
}
