/*
 * Builds an ellipse mark as a polygon ring. The ellipse is dragged out from a fixed first corner
 * or parsed from WKT. Drawing rebuilds the ring from the cursor position and then moves the four
 * corner markers onto the ring's bounding box. UpdateText turns that box into half-axis lengths,
 * area and perimeter, and writes them into the shared label. The inherited corner drag in
 * FourVerticesFeature scales the ring's points directly. The ring is always read back through
 * ExteriorRing, so Geometry must stay a Polygon.
 */
using CommunityToolkit.Mvvm.Messaging;
using Mapsui.Geometries;
using Mapsui.Styles;
using System.Windows;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer.Editing
{
    /// <summary>
    /// 椭圆
    /// </summary>
    class EllipseFeature : FourVerticesFeature
    {
        /// <summary>
        /// Reads and replaces the ring of the Polygon held in Geometry. The cast throws if Geometry
        /// is anything else; the constructor and CreateFromText both store a Polygon.
        /// </summary>
        public LinearRing ExteriorRing
        {
            get { return ((Polygon)Geometry).ExteriorRing; }
            set { ((Polygon)Geometry).ExteriorRing = value; }
        }

        private double _longHalfAxisLength;
        public double LongHalfAxisLength
        {
            get { return _longHalfAxisLength; }
            set
            {
                if (_longHalfAxisLength != value)
                {
                    _longHalfAxisLength = value;
                    OnPropertyChanged(nameof(LongHalfAxisLength));
                }
            }
        }

        private double _shortHalfAxisLength;
        public double ShortHalfAxisLength
        {
            get { return _shortHalfAxisLength; }
            set
            {
                if (_shortHalfAxisLength != value)
                {
                    _shortHalfAxisLength = value;
                    OnPropertyChanged(nameof(ShortHalfAxisLength));
                }
            }
        }

        private double _perimeter;
        public double Perimeter
        {
            get { return _perimeter; }
            set
            {
                if (_perimeter != value)
                {
                    _perimeter = value;
                    OnPropertyChanged(nameof(Perimeter));
                }
            }
        }

        private double _area;
        public double Area
        {
            get { return _area; }
            set
            {
                if (_area != value)
                {
                    _area = value;
                    OnPropertyChanged(nameof(Area));
                }
            }
        }

        /// <summary>
        /// This is a fixed copy of the first press position. Every Drawing call builds the ellipse
        /// from this anchor, while Vertice0 itself is later moved onto the ring's bounding box.
        /// </summary>
        public Point _topLeftPoint;

        public EllipseFeature(Point worldPosition) : base(worldPosition)
        {
            _topLeftPoint = Vertice0.Clone();
            Geometry = new Polygon() { ExteriorRing = new LinearRing() };
        }

        public static EllipseFeature CreateFromText(string wkt, MapPageViewModel model)
        {
            // WKT that parses to any geometry other than a polygon fails at this cast.
            Polygon poly = (Polygon)Mapsui.Geometries.Geometry.GeomFromText(wkt);
            // The corners go TopLeft, TopRight, BottomRight, BottomLeft, so they run around the
            // box in cyclic order. The inherited diagonal lookup (index + 2) and neighbour lookup
            // depend on that order.
            var ell = new EllipseFeature(poly.BoundingBox.TopLeft)
            {
                Geometry = poly,
                Vertice1 = poly.BoundingBox.TopRight,
                Vertice2 = poly.BoundingBox.BottomRight,
                Vertice3 = poly.BoundingBox.BottomLeft
            };
            // Clears any cached rendering so the parsed polygon is drawn fresh.
            ell.RenderedGeometry?.Clear();
            model.EditLayer.Add(ell);
            ell.CreateAuxiliaryDisplay(model);
            return ell;
        }

        public override void UpdateText()
        {
            double width = ExteriorRing.BoundingBox.Width;
            double height = ExteriorRing.BoundingBox.Height;

            // Puts the longer side in width. For example, a 6 × 10 box becomes width 10, height 6,
            // giving half-axes 5 and 3.
            if (height > width)
            {
                double axis = width;
                width = height;
                height = axis;
            }
            _labelPoint.X = ExteriorRing.BoundingBox.BottomRight.X;
            _labelPoint.Y = ExteriorRing.BoundingBox.BottomRight.Y;
            LongHalfAxisLength = width / 2;
            ShortHalfAxisLength = height / 2;

            // Uses the raw box sides, so the swap has no effect on the product. A 10 × 6 box gives
            // 5 × 3 × π ≈ 47.124.
            Area = ExteriorRing.BoundingBox.Width / 2 * (ExteriorRing.BoundingBox.Height / 2) * System.Math.PI;
            // Half-axes a = 5 and b = 3 give 2π·3 + 4·(5 − 3) ≈ 18.850 + 8 = 26.850. When a equals
            // b, this reduces to 2πr.
            Perimeter = 2 * System.Math.PI * (height / 2) + 4 * ((width / 2) - (height / 2));

            string text = string.Empty;
            if (DisplayMeasureInfor)
            {
                text += $"{Application.Current.FindResource("LongHalfAxis")} {LongHalfAxisLength:F3} μm\n" +
                $"{Application.Current.FindResource("ShortHalfAxis")} {ShortHalfAxisLength:F3} μm\n" +
                $"{Application.Current.FindResource("Area")} {Area:F3} μm²\n" +
                $"{Application.Current.FindResource("Perimeter")} {Perimeter:F3} μm";
            }

            // When measurements are hidden, the text starts with the newline-and-space prefix
            // before the remark.
            if (DisplayRemarks && !string.IsNullOrEmpty(Description))
            {
                text += "\n " + Description;
            }
            _labelStyle.Text = text;
        }

        public override void Drawing(Point point)
        {
            // The dragged opposite corner follows the cursor.
            SetPointXY(Vertice2, point);

            // Width and height are absolute distances from the anchor, so dragging left of or
            // above the start still gives positive sizes.
            var ellipse = new Ellipse(System.Math.Abs(Vertice2.X - _topLeftPoint.X),
                                      System.Math.Abs(Vertice2.Y - _topLeftPoint.Y))
            { topLeftPoint = _topLeftPoint };

            // Rebuilds the ring on every mouse move, replacing the previous ring rather than
            // editing it.
            ExteriorRing = new LinearRing(ellipse.GetBoundaryPoints(100));
            // Snaps all four markers to the new ring's box, so Vertice2 ends at the box corner
            // rather than at the raw cursor point.
            SetPointXY(Vertice0, ExteriorRing.BoundingBox.TopLeft);
            SetPointXY(Vertice1, ExteriorRing.BoundingBox.TopRight);
            SetPointXY(Vertice3, ExteriorRing.BoundingBox.BottomLeft);
            SetPointXY(Vertice2, ExteriorRing.BoundingBox.BottomRight);
        }

        public override void CreateNewName()
        {
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
            {
                // Post-increment: the mark takes the current counter value and the model's counter
                // moves on. If the view model has been collected, the name stays empty.
                TypeSubIndex = model.CurMaxEllipseIndex++;
                this.Name = $"{Application.Current.FindResource("Ellipse")} {TypeSubIndex}";
            }
        }
    }
}
