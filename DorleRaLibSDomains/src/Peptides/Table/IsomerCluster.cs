using System;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class IsomerCluster
    {
        public int peptideId;
        public string exp;
        public String sequence;
        public int[] siteIds;
        public int[] posInPeptide;
        public string[] seqWin;
        public string[] aminoAcids;

        /// <summary>
        /// One id array per site, parsed from that site's semicolon-separated text.
        /// </summary>
        public int[][] evidenceIds;
        public int[][] charges;

        public IsomerCluster(int peptideId, int[] siteIds, string exp, string[] seqWin, string[] aminoAcids, string[] evidenceIds)
        {
            this.peptideId = peptideId;
            this.siteIds = siteIds;
            this.exp = exp;
            this.seqWin = ProcessSeqWin(seqWin);

            this.aminoAcids = aminoAcids;
            this.evidenceIds = new int[evidenceIds.Length][];
            this.charges = new int[evidenceIds.Length][];
            for (int i = 0; i < evidenceIds.Length; i++)
            {
                this.evidenceIds[i] = ToIds(evidenceIds[i]);
            }
        }

        /// <summary>
        /// Keeps only the text before the first ';' of each window. Example: "ABC;DEF" becomes
        /// "ABC".
        /// </summary>
        private string[] ProcessSeqWin(string[] wins)
        {
            var w = new string[wins.Length];
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = ProcessSeqWin(wins[i]);
            }
            return w;
        }

        private string ProcessSeqWin(string win)
        {
            if (!win.Contains(";"))
            {
                return win;
            }
            return win.Substring(0, win.IndexOf(';'));
        }

        /// <summary>
        /// Throws a FormatException if any token is not an integer, including the empty token
        /// produced by an empty string or a trailing ';'.
        /// </summary>
        private static int[] ToIds(String s)
        {
            var toks = s.Split(';');
            var ids = new int[toks.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = int.Parse(toks[i]);
            }
            return ids;
        }

        /// <summary>
        /// Needs at least two sites, a prior call to SetSequence and filled charge arrays. It takes
        /// only the first evidence id of each site and the first charge of the first site.
        /// </summary>
        public IsomerDoublet ToDoublet()
        {
            return new IsomerDoublet()
            {
                exp = exp,
                peptideId = peptideId,
                sequence = sequence,
                charge = charges[0][0],
                siteId1 = siteIds[0],
                siteId2 = siteIds[1],
                posInPeptide1 = posInPeptide[0],
                posInPeptide2 = posInPeptide[1],
                aminoAcid1 = aminoAcids[0],
                aminoAcid2 = aminoAcids[1],
                evidenceId1 = evidenceIds[0][0],
                evidenceId2 = evidenceIds[1][0],
            };
        }

        public void SetSequence(string s)
        {
            this.sequence = s;
            posInPeptide = new int[seqWin.Length];
            for (int i = 0; i < seqWin.Length; i++)
            {
                posInPeptide[i] = DeterminePosInPeptide(seqWin[i], sequence);
            }
        }

        /// <summary>
        /// Returns the 0-based peptide position that lines up with the window's centre character
        /// (index Length/2) while the overlapping parts of both strings agree. Example: window
        /// "KPEPT" against "PEPTIDE" fails at 0 and matches at 1, the 'E'. It throws if no position
        /// matches.
        /// </summary>
        private int DeterminePosInPeptide(String window, String pepSeq)
        {
            int winStart = window.Length / 2;
            for (int i = 0; i < pepSeq.Length; i++)
            {
                var found = Match1(window, i, pepSeq, winStart);
                if (found)
                {
                    return i;
                }
            }
            throw new Exception("No match");
        }

        /// <summary>
        /// Walks the overlap using a shared index k, where window[k−i1] faces pepSeq[k−i2]. It
        /// stops when either string ends, and fails at the first mismatch.
        /// </summary>
        private bool Match1(String window, int i1, String pepSeq, int i2)
        {
            for (int k = Math.Max(i1, i2); k < int.MaxValue; k++)
            {
                if (k - i1 >= window.Length || k - i2 >= pepSeq.Length)
                {
                    break;
                }
                if (window[k - i1] != pepSeq[k - i2])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
