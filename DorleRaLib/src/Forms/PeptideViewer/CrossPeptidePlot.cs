/*
 * Paints a peptide plot: painting stops when no spectrum information is set, and otherwise only
 * switches the graphics to anti-aliased drawing. A private helper turns a modification state and
 * MS/MS peak annotations into per-position modification labels and two-row fragment tables. It
 * wraps each peak annotation and stores the list in the inherited annotations field, which it then
 * reads for the grouping.
 */
#region

using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Mol;
using DorleRaLibS.Graph;
using MsLib.Annot;

#endregion

namespace DorleRaLib.Forms.PeptideViewer {
    public class CrossPeptidePlot : PeptidePlot {
        public override void DoPaint(IGraphics g) {
            if(spectrumInfo == null) {
                return;
            }

            g.SmoothingMode = SmoothingMode2.AntiAlias;
        }


        /// <summary>
        /// Output arrays are sized from extendedSequence: label index 0 is the N-terminus, the last
        /// index is the C-terminus and the indices in between are residues. msmsHitAnnotation must
        /// not be null, because foreach enumerates it directly.
        /// </summary>
        private void PrepeareSequence(string extendedSequence, PeptideModificationState varMods, PeakAnnotation[] msmsHitAnnotation,
            out string[] modifications, out Annotation[][] nTermFragments, out Annotation[][] cTermFragments) {
            modifications = new string[extendedSequence.Length];

            if(varMods != null) {
                ushort modification;
                // ushort.MaxValue marks an unmodified site; an id without a table entry is shown
                // as "?".
                if ((modification = varMods.NTermModification) != ushort.MaxValue) {
                    modifications[0] =
                        Tables.ModificationList[modification] != null
                            ? Tables.ModificationList[modification].Abbreviation
                            : @"?";
                }


                // Residue i gets label i + 1, so a length of 10 puts residues 0 to 7 at labels 1
                // to 8 and leaves 0 and 9 for the termini.
                for (int i = 0; i < extendedSequence.Length - 2; i++) {
                    if ((modification = varMods.GetModificationAt(i)) != ushort.MaxValue) {
                        modifications[i + 1] =
                            Tables.ModificationList[modification] != null
                                ? Tables.ModificationList[modification].Abbreviation
                                : @"?";
                    }
                }

                if ((modification = varMods.CTermModification) != ushort.MaxValue) {
                    modifications[extendedSequence.Length - 1] =
                        Tables.ModificationList[modification] != null
                            ? Tables.ModificationList[modification].Abbreviation
                            : @"?";
                }
            }

            // Row 0 holds plain MS/MS peaks and row 1 holds loss peaks, with one slot per sequence
            // position.
            nTermFragments = new Annotation[2][];
            nTermFragments[0] = new Annotation[extendedSequence.Length];
            nTermFragments[1] = new Annotation[extendedSequence.Length];
            cTermFragments = new Annotation[2][];
            cTermFragments[0] = new Annotation[extendedSequence.Length];
            cTermFragments[1] = new Annotation[extendedSequence.Length];
          
            var annots = new List<Annotation>();
            foreach (var annot in msmsHitAnnotation) {
                annots.Add(new Annotation(annot));
                
            }
            
            // Sets the inherited field, so other plot code sees the wrapped annotations.
            annotations = annots;
            if (annotations != null) {

                // Drops null entries and entries without an ion type; these lazy queries run again
                // for every position in the loop below.
                var nTermAnnotations = annotations.Where(x => x?.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsNTerminal);
                var cTermAnnotations = annotations.Where(x => x?.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsCTerminal);
                

                // Positions run from 1 through Length inclusive, and each setter receives the
                // annotations whose Index equals the position.
                for (int i = 1; i <= extendedSequence.Length; i++) {
                    // Each deferred Where lambda captures this per-iteration copy, not the shared
                    // loop variable.
                    int i1 = i;
                    SetNtermFragment(i, 0, nTermAnnotations.Where(x => x.PeakAnnotation.Index == i1 && x.PeakAnnotation is MsmsPeakAnnotation), nTermFragments);
                    SetNtermFragment(i, 1, nTermAnnotations.Where(x => x.PeakAnnotation.Index == i1 && x.PeakAnnotation is LossPeakAnnotation), nTermFragments);
                    int i2 = i;
                    SetCtermFragment(i, 0, cTermAnnotations.Where(x => x.PeakAnnotation.Index == i2 && x.PeakAnnotation is MsmsPeakAnnotation), cTermFragments);
                    SetCtermFragment(i, 1, cTermAnnotations.Where(x => x.PeakAnnotation.Index == i2 && x.PeakAnnotation is LossPeakAnnotation), cTermFragments);
                }
            }
        }

    }
}
