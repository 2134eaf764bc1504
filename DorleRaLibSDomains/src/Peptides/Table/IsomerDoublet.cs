/*
 * Plain data record for a pair of sites of one peptide at one charge, with each site's id,
 * position, amino acid and evidence id.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class IsomerDoublet
    {

        public int peptideId;
        public string exp;
        public String sequence;
        public int charge;
        public int siteId1;
        public int posInPeptide1;
        public string aminoAcid1;
        public int evidenceId1;
        public int siteId2;
        public int posInPeptide2;
        public string aminoAcid2;
        public int evidenceId2;

        public double rt1;
        public double rt2;

        public double k0Inv1;
        public double k0Inv2;

        public double rtLen1;
        public double rtLen2;

        public double k0InvLen1;
        public double k0InvLen2;
    }
}
