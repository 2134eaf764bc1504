/*
 * Declares the lookups a sequence display needs: protein annotation by group and protein index,
 * site ids per group, peptide ids and in-peptide positions for a site, and per-peptide sequence
 * and uniqueness tests.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
namespace MsLib.Sequence;

public interface ISequenceDisplayModel
{
    public ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd);

    public int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i);

    public string[] GetInternalModifications();

    public List<int> GetPeptideIdsForSite(int sid, int i);

    public List<int> GetPositionsWithinPepForSite(int sid, int i);

    public string GetPeptideSequenceAt(int pepId);

    public bool PeptideIsUniqueGroup(int pepId);

    public bool PeptideIsUniqueProtein(int pepId);
}
