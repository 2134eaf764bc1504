using System.IO;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    /// <summary>
    /// Sites and evidence come from the combined data; the iBAQ and top-N results of the custom
    /// quantification are written to their own files, so the standard ones stay.
    /// </summary>
    public partial class CustomProteinQuantData
    {
        public int GetSiteCount(int i)
        {
            return combinedData.GetSiteCount(i);
        }

        public void ReadSites()
        {
            combinedData.ReadSites();
        }

        public void InitSites()
        {
            combinedData.InitSites();
        }

        public AbstractEvidence GetEvidenceAt(int ind)
        {
            return combinedData.GetEvidenceAt(ind);
        }

        public void WriteIbaq()
        {
            combinedData.CustomIbaqResult = ((IProteinQuantData) this).IbaqResult;
            combinedData.WriteCustomIbaq();
        }

        public void WriteTopN()
        {
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customTopN")))
            {
                TopNResult.Write(writer);
            }
        }
    }
}
