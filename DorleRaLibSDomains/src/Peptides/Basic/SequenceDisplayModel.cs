/*
 * Adapts an ISequenceDisplayModelData source to the ISequenceDisplayModel interface by forwarding
 * each query about protein groups, sites and peptides to it. Group and site lookups pass their
 * indexes straight through, so their exceptions reach the caller. The peptide queries catch any
 * exception and return null or false instead.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using DorleRaLibS.Base;
using MsLib.Data.Protein;
using MsLib.Sequence;

namespace DorleRaLibS.Domains.Peptides.Basic {
    public class SequenceDisplayModel : ISequenceDisplayModel {
        private readonly ISequenceDisplayModelData _data;

        /// <summary>
        /// The data source is stored as given, with no null check, and every member dereferences
        /// it.
        /// </summary>
        public SequenceDisplayModel(ISequenceDisplayModelData data) {
            _data = data;
        }

        public ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd) {
            var proteinGroup = _data.GetProteinGroupAt(proteinGroupId);
            return proteinGroup.GetProteinAnnotation(protInd);
        }

        public int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i) {
            return _data.GetProteinGroupAt(proteinGroupId).GetSiteIds(i);
        }

        public string[] GetInternalModifications() {
            return _data.GetInternalModifications();
        }
        
        public List<int> GetPeptideIdsForSite(int sid, int i) {
            return _data.GetSiteAt(sid, i).PepIds;
        }

        public List<int> GetPositionsWithinPepForSite(int sid, int i) {
            return _data.GetSiteAt(sid, i).PosWithinPep;
        }

        public string GetPeptideSequenceAt(int pepId) {
            try {
                return _data.GetPeptideSequenceAt(pepId);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// A false result can mean either a peptide that is not unique or a lookup that threw, and
        /// callers cannot tell which.
        /// </summary>
        public bool PeptideIsUniqueGroup(int pepId) {
            try {
                return _data.PeptideIsUniqueGroup(pepId);
            } catch (Exception) {
                return false;
            }
        }

        public bool PeptideIsUniqueProtein(int pepId) {
            try {
                return _data.PeptideIsUniqueProtein(pepId);
            } catch (Exception) {
                return false;
            }
        }
    }
}
