/*
 * Places annotation labels above the peaks of an MS2 spectrum panel so they do not overlap, then
 * draws each peak with its label and a dashed connector. DrawLayout runs lazy setup on each call:
 * label positions are computed once (measure, centre over the peak, then push away from already
 * placed labels), and the ordered list of drawable objects is built once. Both results persist in
 * the class's fields until InvalidateData clears them and raises both reset flags. Placement is
 * greedy: each label is checked only against the labels and connectors placed before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Graph.Table;
using DorleRaLibS.Graph;
using Rectangle2 = BaseLibS.Graph.Rectangle2;
using BaseLib.ParamUtils;

namespace DorleRaPLib.Forms
{
    public class LayoutEngine
    {
        public List<GraphicObject> GraphicObjects { get; }

        private readonly Ms2SpectrumPanel spectrumPanel;
        /// <summary>
        /// Labels that got a position in InitLocations; only these get a connector and are added to
        /// GraphicObjects.
        /// </summary>
        private readonly List<Annotation> annotationList = new List<Annotation>();
        private static readonly Color2 connectedLineColor = Color2.Gray;
        private readonly Pen2 connectPen = new Pen2(connectedLineColor, 0.5f) {DashStyle = DashStyle2.Dash, DashPattern = new float[] {3f, 3f}};
        /// <summary>
        /// Occupied screen areas, made of the rectangles of every placed label and its connector;
        /// new labels are moved until they avoid all of them.
        /// </summary>
        private readonly List<Rectangle2> silhouette = new List<Rectangle2>();
        /// <summary>
        /// The two reset flags make Init lazy; they stay true until the matching step completes
        /// with a non-null peak list.
        /// </summary>
        private bool resetLocations = true;
        private bool resetObjects = true;

        public LayoutEngine(Ms2SpectrumPanel spectrumPanel)
        {
            GraphicObjects = new List<GraphicObject>();
            this.spectrumPanel = spectrumPanel;
        }

        /// <summary>
        /// Does nothing until the panel has spectrum info, so neither reset flag is cleared early.
        /// </summary>
        internal void DrawLayout(IGraphics graphics)
        {
            if (spectrumPanel?.SpectrumInfo == null)
            {
                return;
            }
            Init();
            Draw(graphics);
        }

        private void Init()
        {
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

        /// <summary>
        /// If the peak list is null it returns before clearing resetLocations, so the next draw
        /// tries again.
        /// </summary>
        private void InitLocations()
        {
            if (PeakList == null)
            {
                return;
            }
            foreach (Ms2Peak thisPeak in PeakList)
            {
                Annotation anno = thisPeak.AnnotationWithHighestPriority();
                if (anno != null)
                {
                    annotationList.Add(anno);
                    anno.GetText(out string text, out string subText, out Font2 font, out Font2 subfont);
                    // A null text or subtext counts as zero size.
                    Size textSize = text == null ? Size.Empty : TextRenderer.MeasureText(text, BaseLib.Graphic.GraphUtils.ToFont(font));
                    Size subTextSize = subText == null ? Size.Empty : TextRenderer.MeasureText(subText, BaseLib.Graphic.GraphUtils.ToFont(subfont));
                    float textWidth = textSize.Width;
                    // Only the main text sets the width; the height stacks text and subtext and
                    // scales the sum by 0.9.
                    float textHeight = (textSize.Height + subTextSize.Height) * 0.9f;
                    float modelToViewX = spectrumPanel.ModelToViewX(thisPeak.Mz);
                    // The label is centred on the peak's x and its bottom sits on the peak top,
                    // e.g. a peak at view (300, 120) with a 40x20 label gives (280, 100).
                    float x = modelToViewX - textWidth / 2f;
                    float modelToViewY = spectrumPanel.ModelToViewY(thisPeak.Intensity);
                    float y = modelToViewY - textHeight;
                    // Labels are pulled back inside the left or right edge only when the
                    // annotation m/z is inside the panel's x range.
                    if ((x <= 0 && anno.Mz > spectrumPanel.XMin))
                    {
                        x = 1;
                    }
                    if ((x + textWidth >= spectrumPanel.Width) && (anno.Mz < spectrumPanel.XMax))
                    {
                        x = spectrumPanel.Width - textWidth;
                    }
                    anno.Location = new Rectangle2(x, y, textWidth, textHeight);
                }
            }

            // Must run after every label has its first location, because Positioning walks
            // annotationList in order.
            Positioning();

            resetLocations = false;
        }

        private void InitObjects()
        {
            if (PeakList == null)
            {
                return;
            }
            // The graph is sorted before the object list is built, so GraphicObjects follows that
            // sorted order.
            Graph.Sort();
            foreach (Ms2Peak thisPeak in PeakList)
            {
                Annotation anno = thisPeak.AnnotationWithHighestPriority();
                if (anno != null)
                {
                    if (annotationList.Contains(anno))
                    {
                        // Each placed annotation is added just before its peak.
                        GraphicObjects.Add(anno);
                    }
                }
                InitPath(spectrumPanel, thisPeak);
                GraphicObjects.Add(thisPeak);
            }

            resetObjects = false;
        }

        /// <summary>
        /// Besides returning the colour, it writes it to the annotation, so the label and the peak
        /// share one colour.
        /// </summary>
        private static Color2 GetPeakColor(Ms2Peak peak)
        {
            Annotation anno = peak.AnnotationWithHighestPriority();
            if (anno == null)
            {
                return peak.Pen.Color;
            }
            Color2 color = Annotation.GetColor(anno);
            anno.Color = color;
            return color;
        }

        private void Draw(IGraphics g)
        {
            if (PeakList == null)
            {
                return;
            }
            foreach (Ms2Peak thisPeak in PeakList)
            {
                Annotation anno = thisPeak.AnnotationWithHighestPriority();
                // Stays null for peaks whose annotation was not placed; the peak is then drawn
                // without a connector.
                Connector connector = null;
                if (anno != null && annotationList.Contains(anno))
                {
                    Point2 thisPoint = new Point2(spectrumPanel.ModelToViewX(anno.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                    connector = new Connector(thisPoint, anno.Location, connectPen);
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }
                else
                {
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }
                thisPeak.Draw(g, anno, connector);
            }
        }

        /// <summary>
        /// For each label that hits the silhouette, three candidate moves are tried, each with at
        /// most 1000 steps: straight up, sideways away from the hit rectangle, and both at once. A
        /// candidate is kept only if its loop stopped with steps left and the rectangle is still
        /// inside the panel bounds. The nearest candidate by Distance wins; if none is kept, the
        /// label keeps its first location. The first label never intersects, since the silhouette
        /// is still empty.
        /// </summary>
        private void Positioning()
        {
            foreach (Annotation annotation in annotationList)
            {
                Rectangle2 original = annotation.Location;
                Point2 originalLocation = annotation.Location.Location;
                SortedDictionary<double, Rectangle2> distanceDict = new SortedDictionary<double, Rectangle2>();
                IEnumerable<Ms2Peak> thisPeakC;
                if (Intersect(annotation.Location))
                {
                    int loops = 1000;
                    Rectangle2 intersection;
                    Rectangle2 r5 = original;
                    while (loops != 0 && r5.Y > 0 && Intersect(r5))
                    {
                        r5 = MoveTop(r5);
                        loops--;
                    }
                    double distance5 = Distance(originalLocation, r5.Location);
                    // Candidates at equal distance share a key, so only the first of them is kept.
                    if (!distanceDict.ContainsKey(distance5) && loops > 0 && r5.Y > 0)
                    {
                        distanceDict.Add(distance5, r5);
                    }
                    Rectangle2 r6 = original;
                    loops = 1000;
                    while (loops != 0 && r6.X > 0 && r6.X + r6.Width < spectrumPanel.Width && Intersect(r6, out intersection))
                    {
                        r6 = MoveSide(r6, intersection, spectrumPanel.Width);
                        loops--;
                    }
                    double distance6 = Distance(originalLocation, r6.Location);
                    if (!distanceDict.ContainsKey(distance6) && loops > 0 && r6.X > 0 && r6.X + r6.Width < spectrumPanel.Width)
                    {
                        distanceDict.Add(distance6, r6);
                    }
                    Rectangle2 r7 = original;
                    loops = 1000;
                    while (loops != 0 && r7.Y > 0 && r7.X - r7.Width > 0 && r7.X + r7.Width < spectrumPanel.Width && Intersect(r7, out intersection))
                    {
                        r7 = MoveTop(r7);
                        r7 = MoveSide(r7, intersection, spectrumPanel.Width);
                        loops--;
                    }
                    double distance7 = Distance(originalLocation, r7.Location);
                    if (!distanceDict.ContainsKey(distance7) && loops > 0 && r7.Y > 0 && r7.X - r7.Width > 0 && r7.X + r7.Width < spectrumPanel.Width)
                    {
                        distanceDict.Add(distance7, r7);
                    }
                    annotation.Location = GetBestLocation(distanceDict, annotation.Location);
                }
                int peakid = annotation.PeakId;
                // The label and its connector join the silhouette only when a peak with the
                // annotation's PeakId is found.
                thisPeakC = PeakList.Where(x => x.Index == peakid);
                if (thisPeakC.Any())
                {
                    Ms2Peak thisPeak = thisPeakC.First();
                    Point2 thisPoint = new Point2(spectrumPanel.ModelToViewX(annotation.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                    Connector coneector = new Connector(thisPoint, annotation.Location, connectPen);
                    List<Rectangle2> list = coneector.List;
                    silhouette.AddRange(list);
                    silhouette.Add(annotation.Location);
                }
            }
        }

        /// <summary>
        /// The SortedDictionary is walked in ascending key order, so the nearest free candidate is
        /// returned.
        /// </summary>
        private Rectangle2 GetBestLocation(SortedDictionary<double, Rectangle2> dict, Rectangle2 defaultRectangle)
        {
            foreach (KeyValuePair<double, Rectangle2> thisEntry in dict)
            {
                if (!Intersect(thisEntry.Value))
                {
                    return thisEntry.Value;
                }
            }
            return defaultRectangle;
        }

        /// <summary>
        /// Weighted Manhattan distance in which horizontal shifts count twice, so upward moves are
        /// preferred: moving 10 to the side scores 20, while moving 15 up scores 15.
        /// </summary>
        private static double Distance(Point2 p1, Point2 p2)
        {
            double xDiff = p1.X - p2.X;
            double yDiff = p1.Y - p2.Y;
            double distance = 2 * Math.Abs(xDiff) + Math.Abs(yDiff);
            return distance;
        }

        /// <summary>
        /// Returns the first silhouette rectangle that overlaps; an Empty intersection counts as no
        /// overlap.
        /// </summary>
        private bool Intersect(Rectangle2 a, out Rectangle2 b)
        {
            foreach (Rectangle2 Rectangle2 in silhouette)
            {
                if (!Rectangle2.Intersect(a, Rectangle2).Equals(Rectangle2.Empty))
                {
                    b = Rectangle2;
                    return true;
                }
            }
            b = Rectangle2.Empty;
            return false;
        }

        private bool Intersect(Rectangle2 a)
        {
            foreach (Rectangle2 Rectangle2 in silhouette)
            {
                if (!Rectangle2.Intersect(a, Rectangle2).Equals(Rectangle2.Empty))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a away from b by the width of their overlap plus 2. For example, a.X=100 with
        /// b.X=120 and an overlap 20 wide gives a.X=78. If both X values are equal, a does not
        /// move, so the loop runs out of steps and that candidate is dropped. The result is then
        /// clamped into the range 0 to width.
        /// </summary>
        private static Rectangle2 MoveSide(Rectangle2 a, Rectangle2 b, int width)
        {
            Rectangle2 intersection = Rectangle2.Intersect(a, b);
            if (b.X > a.X)
            {
                a.X -= intersection.Width + 2;
            }
            else if (b.X < a.X)
            {
                a.X += intersection.Width + 2;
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
        /// Moves up by half the label height while a full height of room remains; otherwise it
        /// snaps to 0. For example, Y=50 with H=20 gives 40, and Y=15 with H=20 gives 0. A label at
        /// 0 then fails the Y &gt; 0 checks in Positioning, so it is not used.
        /// </summary>
        private static Rectangle2 MoveTop(Rectangle2 a)
        {
            if (a.Y - a.Height > 0)
            {
                a.Y -= a.Height / 2f;
            }
            else
            {
                a.Y = 0;
            }
            return a;
        }

        /// <summary>
        /// Clears all cached placement, so the next DrawLayout measures, places and collects
        /// everything again.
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
        /// Builds a vertical stick from the peak top down to the panel's bottom pixel row. Peaks
        /// with intensity of zero or less get an empty path.
        /// </summary>
        private static void InitPath(Ms2SpectrumPanel spectrumPanel, Ms2Peak thisPeak)
        {
            Point2 p1;
            Point2 p2;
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
            // The path is reset first, so rebuilding the objects does not add a second line.
            thisPeak.Path.Reset();
            if (p1 != Point2.Empty && p2 != Point2.Empty)
            {
                thisPeak.Path.AddLine(p1, p2);
            }
        }
    }
}
