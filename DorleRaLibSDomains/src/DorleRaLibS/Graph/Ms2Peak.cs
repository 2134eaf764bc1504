/*
 * Represents one fragment-spectrum peak as a drawable object with m/z, intensity, source scans and
 * a lazily created list of candidate labels. AnnotationWithHighestPriority filters those labels by
 * the shared static annotationStyle and picks one by score, then by deviation. Draw renders the
 * peak's stick and then an optional connector and label. CompareTo orders peaks by ascending m/z.
 */
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorleRaLibS.Graph {
    public sealed class Ms2Peak : GraphicObject, IComparable {
        /// <summary>
        /// Shared by every peak, so changing it changes which labels AnnotationWithHighestPriority
        /// considers for all instances at once.
        /// </summary>
        public static AnnotationStyle annotationStyle = AnnotationStyle.Regular;
        /// <summary>
        /// Stays null until Annotations is first read, but that property never returns null.
        /// </summary>
        private List<Annotation> annotations;

        public int Index { get; set; }

        /// <summary>
        /// m/z value
        /// </summary>
        public double Mz { get; set; }

        /// <summary>
        /// Intensity value
        /// </summary>
        public float Intensity { get; set; }

        /// <summary>
        /// List of scans from which this peak was created.
        /// </summary>
        public List<string> ScanNumbers { get; }

        public Ms2Peak(double mz, float intensity, string scannumber) : base(new Pen2(Color2.Black)) {
            Mz = mz;
            Intensity = intensity;
            // A peak starts with exactly one scan; the list reference cannot be replaced, but its
            // contents can grow.
            ScanNumbers = new List<string>() { scannumber };
        }

        /// <summary>
        /// List of label candidates.
        /// </summary>
        public List<Annotation> Annotations => annotations ?? (annotations = new List<Annotation>());

        public void AddPeakAnnotation(Annotation annotation) {
            // An annotation that List.Contains already finds is ignored, so adding the same one
            // twice leaves one entry.
            if (!Annotations.Contains(annotation)) {
                Annotations.Add(annotation);
            }
        }

        /// <summary>
        /// Returns the label candidate with the highest score among those shown in the current
        /// annotation style. Non-expert candidates without a score count as 100. Ties are
        /// resolved in favour of the smaller absolute deviation.
        /// </summary>
        public Annotation AnnotationWithHighestPriority() {
            Annotation line = null;
            if (Annotations != null) {
                List<Annotation> myAnnotations = new List<Annotation>();
                foreach (Annotation a in Annotations) {
                    // Non-expert labels count in both Regular and Expert style, and expert labels
                    // only in Expert. Any other style leaves no candidates, so the result is null.
                    if (!a.Expert && (annotationStyle == AnnotationStyle.Expert || annotationStyle == AnnotationStyle.Regular)) {
                        myAnnotations.Add(a);
                    }
                    if (a.Expert && annotationStyle == AnnotationStyle.Expert) {
                        myAnnotations.Add(a);
                    }
                }
                double highestScore = double.MinValue;
                foreach (Annotation a in myAnnotations) {
                    double score = a.PeakAnnotation.Score;
                    // An expert label with a NaN score stays NaN, and because comparisons with NaN
                    // are false it is never picked.
                    if (!a.Expert && double.IsNaN(score)) {
                        score = 100;
                    }
                    if (score > highestScore) {
                        line = a;
                        highestScore = score;
                    } else if (line != null) {
                        if (score == highestScore) {
                            // Deviations are compared by absolute value rounded to 6 decimals, and
                            // only a strictly smaller one replaces the current pick. Example: both
                            // score 100, current deviation -0.0021, candidate 0.0015, so the
                            // candidate wins.
                            double lineDev = Math.Round(Math.Abs(line.Deviation), 6);
                            double aDev = Math.Round(Math.Abs(a.Deviation), 6);
                            if (lineDev > aDev) {
                                line = a;
                                highestScore = score;
                            }
                        }
                    }
                }
                return line;
            }
            return null;
        }

        public void Draw(IGraphics g, Annotation annotation, Connector line) {
            g.SmoothingMode = SmoothingMode2.AntiAlias;

            // Only the segment between the first two path points is drawn, so a path with fewer
            // than two points draws no stick.
            if (Path.PointCount > 1) {
                Point2[] points = Path.PathPoints;
                g.DrawLine(Pen, points[0].X, points[0].Y, points[1].X, points[1].Y);
            }

            line?.Draw(g);
            if (annotation != null) {
                // The label takes the peak's pen so both share one colour, and the change stays on
                // the annotation object.
                annotation.Pen = Pen;
                annotation.Draw(g);
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("peak ");
            sb.Append("intensity: " + Intensity.ToString());
            sb.Append(", ");
            sb.Append("mass: " + NumUtils.RoundSignificantDigits(Mz, 4).ToString());
            sb.Append(", ");
            sb.Append("spectrum:" + StringUtils.Concat("&", ScanNumbers) + "\n");
            sb.Append(", ");
            if (Annotations.Count > 0) {
                foreach (Annotation label in Annotations) {
                    sb.Append(label);
                }
            } else {
                sb.Append("No Annotation found");
            }
            return sb.ToString();
        }

        // Defines the default sort order - sort ascending by mass
        public int CompareTo(object obj) {
            Ms2Peak cp = obj as Ms2Peak;
            if (cp != null) {
                var compPeak = cp;
                // Equal m/z falls back to intensity, with the higher intensity first. A null or
                // non-Ms2Peak argument reaches the throw, as does an m/z that is neither equal,
                // larger nor smaller, such as NaN.
                if (compPeak.Mz == Mz) {
                    if (compPeak.Intensity < Intensity) return -1;
                    else if (compPeak.Intensity > Intensity) return 1;
                    else return 0;
                } else if (compPeak.Mz > Mz) return -1;
                else if (compPeak.Mz < Mz) return 1;
            }
            throw new ArgumentException();
        }
    }
}
