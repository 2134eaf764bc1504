/*
 * Lays out annotation labels over an MS2 spectrum panel, then draws each peak with its label and a
 * dashed connector. DrawLayout is the entry point and runs in three steps. InitLocations measures
 * each peak's top annotation and places a box over the peak, then Positioning moves boxes off
 * earlier boxes. InitObjects fills GraphicObjects, and Draw paints the peaks. The two reset flags
 * keep these results until InvalidateData clears the lists and raises both flags. The silhouette
 * list grows as each box is placed, so annotations that come earlier in peak order keep their
 * first spot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using DorleRaLibS.Graph;
using Color2 = BaseLibS.Graph.Color2;

namespace DorleRaLib.Forms
{
    public class LayoutEngine
    {
        private static readonly Color2 connectedLineColor = Color2.Gray;
        private readonly Ms2SpectrumPanel spectrumPanel;
        /// <summary>
        /// Annotations that were given a Location. InitObjects and Draw treat an annotation as laid
        /// out only if it is in this list.
        /// </summary>
        private readonly List<Annotation> annotationList = new List<Annotation>();

        /// <summary>
        /// One dashed pen is shared by every Connector: 0.5 wide, with 3-unit dashes and 3-unit
        /// gaps.
        /// </summary>
        private readonly Pen2 connectPen = new Pen2(connectedLineColor, (float) 0.5)
        {
            DashStyle = DashStyle2.Dash,
            DashPattern = new float[] {3, 3}
        };

        /// <summary>
        /// Screen area already taken: each placed box plus its connector's rectangles. All
        /// collision tests in Positioning check against this list.
        /// </summary>
        private readonly List<Rectangle2> silhouette = new List<Rectangle2>();
        /// <summary>
        /// Both flags start true, so the first DrawLayout builds everything. They stay false until
        /// InvalidateData.
        /// </summary>
        private bool resetLocations = true;
        private bool resetObjects = true;

        public LayoutEngine(Ms2SpectrumPanel spectrumPanel)
        {
            GraphicObjects = new List<GraphicObject>();
            this.spectrumPanel = spectrumPanel;
        }

        public List<GraphicObject> GraphicObjects { get; }

        /// <summary>
        /// Does nothing while there is no panel or the panel has no SpectrumInfo. Otherwise layout
        /// runs (cached after the first pass) and then drawing.
        /// </summary>
        internal void DrawLayout(IGraphics graphics)
        {
            if (spectrumPanel?.SpectrumInfo == null)
                return;
            Init();
            Draw(graphics);
        }

        private void Init()
        {
            // Locations must come first, because InitObjects keeps an annotation only if
            // InitLocations put it into annotationList.
            if (resetLocations)
            {
                InitLocations();
            }

            if (resetObjects)
            {
                InitObjects();
            }
        }

        private Graph Graph => spectrumPanel.Graph;
        private IEnumerable<Ms2Peak> PeakList => Graph?.Peaks;

        private void InitLocations()
        {
            if (PeakList == null)
                return;
            foreach (var thisPeak in PeakList)
            {
                // Only the highest-priority annotation of a peak gets a label box. Peaks without
                // one are skipped here.
                var annotation = thisPeak.AnnotationWithHighestPriority();
                if (annotation == null)
                    continue;
                annotationList.Add(annotation);
                annotation.GetText(out var lineBold, out var lineRegular, out var fontBold, out var fontRegular);
                // A missing line measures as zero size. Only the bold line sets the width, so the
                // box is as wide as the bold text.
                var boldLineSize = lineBold == null? Size.Empty : TextRenderer.MeasureText(lineBold, fontBold.ToFont());
                var regularLineSize = lineRegular == null? Size.Empty : TextRenderer.MeasureText(lineRegular, fontRegular.ToFont());
                var width = (float) boldLineSize.Width;
                // The two line heights are stacked and scaled to 90%. For example, bold 15 plus
                // regular 13 gives 28 × 0.9 = 25.2.
                var height = (float) (boldLineSize.Height + regularLineSize.Height) * 0.9f;
                // The box is centred on the peak's view x, and its bottom edge sits at the peak's
                // view y.
                var xbig = spectrumPanel.ModelToViewX(thisPeak.Mz) - width/2;
                var ybig = spectrumPanel.ModelToViewY(thisPeak.Intensity) - height;
                // A box that runs past the left edge is pulled to x = 1, but only when its m/z is
                // above XMin. Labels of peaks left of the visible range are not moved.
                if (xbig <= 0 && annotation.Mz > spectrumPanel.XMin)
                {
                    xbig = 1;
                }

                // A box past the right edge is aligned to the panel edge. For example, width 60,
                // panel 800 and xbig 770 give xbig 740. Peaks at or beyond XMax are left alone.
                if (xbig + width >= spectrumPanel.Width && annotation.Mz < spectrumPanel.XMax)
                {
                    xbig = 0 + spectrumPanel.Width - width;
                }

                annotation.Location = new Rectangle2(xbig, ybig, width, height);
            }

            // Runs only after every box has its first location. Collisions are then resolved in
            // annotationList order.
            Positioning();
            resetLocations = false;
        }

        private void InitObjects()
        {
            if (PeakList == null)
                return;
            Graph.Sort();
            foreach (var thisPeak in PeakList)
            {
                var annotation = thisPeak.AnnotationWithHighestPriority();
                // An annotation goes into GraphicObjects just before its peak, and only if it got
                // a location. Each peak's line path is rebuilt here from the current view mapping.
                if (annotation != null)
                {
                    if (annotationList.Contains(annotation))
                    {
                        GraphicObjects.Add(annotation);
                    }
                }
                InitPath(spectrumPanel, thisPeak);
                GraphicObjects.Add(thisPeak);
            }

            resetObjects = false;
        }
        /// <summary>
        /// Side effect: the colour worked out for the annotation is also stored on it. Peaks
        /// without an annotation keep their pen colour.
        /// </summary>
        private static Color2 GetPeakColor(Ms2Peak peak)
        {
            var annotation = peak.AnnotationWithHighestPriority();
            if (annotation == null)
                return peak.Pen.Color;
            var col = Annotation.GetColor(annotation);
            annotation.Color = col;
            return col;
        }

        private void Draw(IGraphics g)
        {
            if (PeakList == null)
                return;
            foreach (var thisPeak in PeakList)
            {
                var annotation = thisPeak.AnnotationWithHighestPriority();
                Connector connector = null;
                // A connector is built only for a laid-out annotation. Otherwise the peak is drawn
                // with a null connector.
                if (annotation != null && annotationList.Contains(annotation))
                {
                    // The connector starts at the annotation's m/z in view x and the peak's
                    // intensity in view y, and ends at the label box.
                    var p = new Point2(spectrumPanel.ModelToViewX(annotation.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                    connector = new Connector(p, annotation.Location, connectPen);

                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }
                else
                {
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }
                thisPeak.Draw(g, annotation, connector);
            }
        }

        /// <summary>
        /// For each annotation in order, an overlapping box tries three moves, each capped at 1000
        /// steps: straight up, sideways, and up plus sideways. Each move that ends inside the panel
        /// with steps left becomes a candidate, keyed by its weighted distance from the first spot.
        /// GetBestLocation then takes the nearest free candidate; if none is free, the box stays
        /// put. Finally the box and its connector join the silhouette, so later boxes avoid them.
        /// </summary>
        private void Positioning()
        {
            foreach (var thisAnnotation in annotationList)
            {
                var r = thisAnnotation.Location;
                var p = thisAnnotation.Location.Location;
                // Keys are sorted ascending, so candidates are tried nearest first. When two moves
                // give the same distance, only the first one is kept.
                var dict = new SortedDictionary<double, Rectangle2>();

                if (Intersect(thisAnnotation.Location))
                {
                    var count = 1000;

                    // MoveTop
                    var rt = r;
                    // Stops on no overlap, on reaching y = 0, or after 1000 moves. A box that ends
                    // at y = 0, or that used all its moves, is not stored.
                    while (count != 0 && rt.Y > 0 && Intersect(rt))
                    {
                        rt = MoveTop(rt);
                        count--;
                    }

                    var dist1 = Distance(p, rt.Location);
                    if (!dict.ContainsKey(dist1) && count > 0 && rt.Y > 0)
                        dict.Add(dist1, rt);

                    // MoveSide
                    var rs = r;
                    count = 1000;
                    // MoveSide clamps into the panel. A box pushed against either edge ends the
                    // loop and fails the bounds check below.
                    while (count != 0 && rs.X > 0 && rs.X + rs.Width < spectrumPanel.Width)
                    {
                        if (!Intersect(rs, out var rec))
                            break;
                        rs = MoveSide(rs, rec, spectrumPanel.Width);
                        count--;
                    }

                    var dist2 = Distance(p, rs.Location);
                    if (!dict.ContainsKey(dist2) && count > 0 && rs.X > 0 && rs.X + rs.Width < spectrumPanel.Width)
                        dict.Add(dist2, rs);

                    // MoveTop and MoveSide
                    var rts = r;
                    count = 1000;
                    // This loop also needs a full box width of room to the left (X − Width > 0),
                    // which is stricter than the sideways-only test.
                    while (count != 0 && rts.Y > 0 && rts.X - rts.Width > 0 && rts.X + rts.Width < spectrumPanel.Width)
                    {
                        if (!Intersect(rts, out var rec))
                            break;
                        rts = MoveTop(rts);
                        rts = MoveSide(rts, rec, spectrumPanel.Width);
                        count--;
                    }

                    var dist3 = Distance(p, rts.Location);
                    if (!dict.ContainsKey(dist3) && count > 0 && rts.Y > 0 && rts.X - rts.Width > 0 && rts.X + rts.Width < spectrumPanel.Width)
                        dict.Add(dist3, rts);

                    thisAnnotation.Location = GetBestLocation(dict, thisAnnotation.Location);
                }

                // Build silhouette
                var peakid = thisAnnotation.PeakId;
                // The peak is matched by Index equal to PeakId. If none matches, the box is not
                // added to the silhouette, and later boxes may overlap it.
                var peakList = from x in PeakList where x.Index == peakid select x;
                if (peakList.Any())
                {
                    var peak = peakList.First();
                    var p2 = new Point2(spectrumPanel.ModelToViewX(thisAnnotation.Mz), spectrumPanel.ModelToViewY(peak.Intensity));
                    var con = new Connector(p2, thisAnnotation.Location, connectPen);
                    var path = con.List;
                    silhouette.AddRange(path);
                    silhouette.Add(thisAnnotation.Location);
                }
            }
        }

        /// <summary>
        /// Returns the first candidate, in ascending distance, that hits nothing in the silhouette.
        /// Otherwise it returns defaultRectangle, the original overlapping box.
        /// </summary>
        private Rectangle2 GetBestLocation(SortedDictionary<double, Rectangle2> dict, Rectangle2 defaultRectangle)
        {
            foreach (var entry in dict)
            {
                var rec = entry.Value;
                if (!Intersect(rec))
                {
                    return rec;
                }
            }

            return defaultRectangle;
        }

        //zweigewichtete Longueurenberechnung
        private static double Distance(Point2 p1, Point2 p2)
        {
            var dx = p1.X - p2.X;
            var dy = p1.Y - p2.Y;
            // Horizontal offset counts double, which favours vertical moves. For example, dx = 10
            // and dy = 15 give 2·10 + 15 = 35.
            var d = 2.0 * Math.Abs(dx) + Math.Abs(dy); // für unterschiedlich gewichtete Ls
            return d;
        }

        /// <summary>
        /// Returns the first silhouette rectangle whose intersection with a is not empty. MoveSide
        /// then pushes away from that rectangle.
        /// </summary>
        private bool Intersect(Rectangle2 a, out Rectangle2 b)
        {
            foreach (var r in silhouette)
            {
                if (!Rectangle2.Intersect(a, r).Equals(Rectangle2.Empty))
                {
                    b = r;
                    return true;
                }
            }

            b = Rectangle2.Empty;
            return false;
        }

        private bool Intersect(Rectangle2 a)
        {
            foreach (var r in silhouette)
            {
                if (!Rectangle2.Intersect(a, r).Equals(Rectangle2.Empty))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves a away from b by their overlap width plus a 2-unit gap, then clamps into [0, width
        /// − a.Width]. For example, a.X 100, b.X 120 and overlap 30 give a.X = 68. With equal X
        /// there is no shift, so the caller's loop repeats until its step budget runs out.
        /// </summary>
        private static Rectangle2 MoveSide(Rectangle2 a, Rectangle2 b, int width)
        {
            var rec = Rectangle2.Intersect(a, b);
            if (b.X > a.X)
            {
                a.X = a.X - rec.Width - 2;
            }
            else if (b.X < a.X)
            {
                a.X = a.X + rec.Width + 2;
            }
            if (a.X < 0)
            {
                a.X = 0;
            }
            else if (a.X + a.Width > width)
            {
                a.X = width - a.Width;
            }
            return a;
        }

        /// <summary>
        /// Moves up by half the box height while more than a full height of room is left above;
        /// otherwise it snaps to y = 0. For example, Y 100 and height 40 give 80; Y 30 and height
        /// 40 give 0.
        /// </summary>
        private static Rectangle2 MoveTop(Rectangle2 a)
        {
            if (a.Y - a.Height > 0)
            {
                a.Y = a.Y - (a.Height / 2);
            }
            else
            {
                a.Y = 0;
            }
            return a;
        }

        /// <summary>
        /// Clears all cached layout so the next DrawLayout rebuilds it. Locations are in view
        /// coordinates, so they go stale when the mapping or the peaks change.
        /// </summary>
        internal void InvalidateData()
        {
            annotationList.Clear();
            silhouette.Clear();
            resetLocations = true;
            resetObjects = true;

            GraphicObjects.Clear();
        }

        /// <summary>
        /// Builds a vertical line from the peak tip down to the panel's last pixel row (Height −
        /// 1). Peaks with zero or negative intensity get an empty path, since Reset clears the old
        /// one first.
        /// </summary>
        private static void InitPath(Ms2SpectrumPanel spectrumPanel, Ms2Peak thisPeak)
        {
            Point2 p1, p2;
            if (thisPeak.Intensity > 0)
            {
                p1 = new Point2(spectrumPanel.ModelToViewX(thisPeak.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                p2 = new Point2(spectrumPanel.ModelToViewX(thisPeak.Mz), spectrumPanel.Height - 1);
            }
            else
            {
                p1 = Point2.Empty;
                p2 = Point2.Empty;
            }
            thisPeak.Path.Reset();
            if (p1 != Point2.Empty && p2 != Point2.Empty)
            {
                thisPeak.Path.AddLine(p1, p2);
            }
        }

    }
}
