/*
 * Converts enzyme modes, crosslink identification types and MS-cleavable symmetry values to and
 * from strings or small numeric codes. Each pair of converters must stay mirror images, because a
 * string or code made by one direction is accepted back only if the other direction lists the same
 * value. The enzyme and crosslink converters throw on any value they do not list. The symmetry
 * converters fall back to None or 0 instead.
 */
using System;
using BaseLibS.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Util
{
    public static class EnumUtils
    {
        /// <summary>
        /// Each text here must match the one in StringToEnzymeMode character for character, or a
        /// written mode can no longer be read back.
        /// </summary>
        public static string EnzymeModeToString(EnzymeMode enzymeMode)
        {
            switch (enzymeMode)
            {
                case EnzymeMode.Specific: return "Specific";
                case EnzymeMode.SemispecificFreeNterminus: return "Semispecific free N-terminus";
                case EnzymeMode.SemispecificFreeCterminus: return "Semispecific free C-terminus";
                case EnzymeMode.Semispecific: return "Semispecific";
                case EnzymeMode.Unspecific: return "Unspecific";
                case EnzymeMode.None: return "None";
                default: throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "specific" or a value with extra spaces reaches
        /// the default branch and throws, and so does null.
        /// </summary>
        public static EnzymeMode StringToEnzymeMode(string em)
        {
            switch (em)
            {
                case "Specific": return EnzymeMode.Specific;
                case "Semispecific free N-terminus": return EnzymeMode.SemispecificFreeNterminus;
                case "Semispecific free C-terminus": return EnzymeMode.SemispecificFreeCterminus;
                case "Semispecific": return EnzymeMode.Semispecific;
                case "Unspecific": return EnzymeMode.Unspecific;
                case "None": return EnzymeMode.None;
                default: throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Each of the seven listed types gets its own label, and any other value throws.
        /// </summary>
        public static string CrosslinkIdentificationTypeToString(CrosslinkIdentificationType crosslinkIdentificationType)
        {
            switch (crosslinkIdentificationType)
            {
                case CrosslinkIdentificationType.MonolinkedPeptide: return "MonolinkedId";
                case CrosslinkIdentificationType.LooplinkedPeptide: return "LooplinkedId";
                case CrosslinkIdentificationType.MonoAndLooplinkedPeptide: return "MonoAndLooplinkedId";
                case CrosslinkIdentificationType.SinglePeptide: return "SingleId";
                case CrosslinkIdentificationType.InterProteinCrosslinkedPeptide: return "InterCrosslinkedId";
                case CrosslinkIdentificationType.IntraProteinCrosslinkedPeptide: return "IntraCrosslinkedId";
                case CrosslinkIdentificationType.ProteinCrosslinkedPeptide: return "ProteinCrosslinkedId";
                default: throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Collapses the types into two groups: 0 for the single-peptide kinds (plain, monolinked,
        /// looplinked or both) and 1 for the three crosslinked kinds. Unlike
        /// GetDiffCrosslinkIdentificationType, this method accepts ProteinCrosslinkedPeptide.
        /// </summary>
        public static byte GetCrosslinkIdentificationType(CrosslinkIdentificationType type)
        {
            switch (type)
            {
                case CrosslinkIdentificationType.SinglePeptide: // SingleId
                    return 0;
                case CrosslinkIdentificationType.MonolinkedPeptide: // MonolinkedId
                case CrosslinkIdentificationType.LooplinkedPeptide: // LooplinkedId
                case CrosslinkIdentificationType.MonoAndLooplinkedPeptide: // MonoAndLooplinkedId
                    return 0;
                case CrosslinkIdentificationType.IntraProteinCrosslinkedPeptide: // IntraCrosslinkedId
                case CrosslinkIdentificationType.InterProteinCrosslinkedPeptide: // InterCrosslinkedId
                case CrosslinkIdentificationType.ProteinCrosslinkedPeptide: // ProteinCrosslinkedId
                    return 1;
                default: throw new ArgumentOutOfRangeException("type", type, null);
            }
        }

        /// <summary>
        /// Extension method that splits the crosslinked group further: intra-protein gives 1,
        /// inter-protein gives 2, and the single-peptide kinds give 0. ProteinCrosslinkedPeptide is
        /// not listed, so it reaches the default branch and throws ArgumentOutOfRangeException.
        /// </summary>
        public static byte GetDiffCrosslinkIdentificationType(this CrosslinkIdentificationType type)
        {
            switch (type)
            {
                case CrosslinkIdentificationType.SinglePeptide: // SingleId
                    return 0;
                case CrosslinkIdentificationType.MonolinkedPeptide: // MonolinkedId
                case CrosslinkIdentificationType.LooplinkedPeptide: // LooplinkedId
                case CrosslinkIdentificationType.MonoAndLooplinkedPeptide: // MonoAndLooplinkedId
                    return 0;
                case CrosslinkIdentificationType.IntraProteinCrosslinkedPeptide: // IntraCrosslinkedId
                    return 1;
                case CrosslinkIdentificationType.InterProteinCrosslinkedPeptide: // InterCrosslinkedId
                    return 2;
                default: throw new ArgumentOutOfRangeException("type", type, null);
            }
        }

        /// <summary>
        /// Encodes the symmetry as 0, 1 or 2, and ToMsCleavableSym decodes the same numbers, so the
        /// three listed values round-trip.
        /// </summary>
        public static ushort FromMsCleavableSym(MsCleavableSymmetry sym)
        {
            switch (sym)
            {
                case MsCleavableSymmetry.None:
                    return 0;

                case MsCleavableSymmetry.LongerArmCrosslinker:
                    return 1;

                case MsCleavableSymmetry.ShorterArmCrosslinker:
                    return 2;

                // An unlisted value encodes as 0, the same code as None, so it reads back as None
                // rather than failing.
                default:
                    return 0;
            }

        }

        public static MsCleavableSymmetry ToMsCleavableSym(ushort symInt)
        {
            switch (symInt)
            {
                case 0:
                    return MsCleavableSymmetry.None;

                case 1:
                    return MsCleavableSymmetry.LongerArmCrosslinker;

                case 2:
                    return MsCleavableSymmetry.ShorterArmCrosslinker;

                // Codes above 2 decode silently to None instead of throwing.
                default:
                    return MsCleavableSymmetry.None;
            }

        }
    }
}
