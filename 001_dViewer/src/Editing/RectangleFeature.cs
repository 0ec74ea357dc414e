/*
 * Implements a rectangle measurement mark whose four control vertices come from the
 * FourVerticesFeature base and whose polygon ring is rebuilt from copies of them. Drawing keeps
 * Vertice0 fixed and moves the opposite corner with the pointer, UpdateText derives width, height,
 * area and perimeter from the ring's bounding box for the label, and CreateFromText restores a
 * saved rectangle from WKT and adds it to a page's edit layer.
 */
using Mapsui.Geometries;
using System.Collections.Generic;
using System.Windows;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer.Editing
{
    /// <summary>
    /// 矩形
    /// </summary>
    public class RectangleFeature : FourVerticesFeature
    {
        public LinearRing ExteriorRing
        {
            get { return ((Polygon)Geometry).ExteriorRing; }
            set { ((Polygon)Geometry).ExteriorRing = value; }
        }

        private double _width;
        /// <summary>
        /// Each metric setter raises PropertyChanged only when the value actually differs.
        /// </summary>
        public double Width
        {
            get { return _width; }
            set
            {
                if (_width != value)
                {
                    _width = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
        }

        private double _height;
        public double Height
        {
            get { return _height; }
            set
            {
                if (_height != value)
                {
                    _height = value;
                    OnPropertyChanged(nameof(Height));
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

        public RectangleFeature(Point worldPosition) : base(worldPosition)
        {
            Geometry = new Polygon() { ExteriorRing = new LinearRing(RingPoints()) };
        }

        public static RectangleFeature CreateFromText(string wkt, MapPageViewModel model)
        {
            Polygon poly = (Polygon)Mapsui.Geometries.Geometry.GeomFromText(wkt);
            // Vertices are taken from the box corners clockwise from the top-left, so a loaded
            // rectangle behaves as if drawn from its top-left corner.
            var rect = new RectangleFeature(poly.BoundingBox.TopLeft)
            {
                Geometry = poly,
                Vertice1 = poly.BoundingBox.TopRight,
                Vertice2 = poly.BoundingBox.BottomRight,
                Vertice3 = poly.BoundingBox.BottomLeft
            };
            // Clearing the render cache makes the replaced geometry draw fresh.
            rect.RenderedGeometry?.Clear();
            model.EditLayer.Add(rect);
            rect.CreateAuxiliaryDisplay(model);
            return rect;
        }

        /// <summary>
        /// 矩形外环（顶点为副本，与控制点分开）
        /// </summary>
        private List<Point> RingPoints()
        {
            // Five points, with the first repeated to close the ring.
            return new List<Point> { Vertice0.Clone(), Vertice1.Clone(), Vertice2.Clone(), Vertice3.Clone(), Vertice0.Clone() };
        }

        public override void Drawing(Point point)
        {
            // Vertice2 takes the pointer, Vertice1 takes the pointer's X with Vertice0's Y,
            // Vertice3 the reverse; e.g. Vertice0 (0,0) and pointer (4,3) give (4,0), (4,3) and
            // (0,3).
            SetPointXY(Vertice2, point);
            SetPointXY(Vertice1, new Point(point.X, Vertice0.Y));
            SetPointXY(Vertice3, new Point(Vertice0.X, point.Y));
            ExteriorRing = new LinearRing(RingPoints());
        }

        public override void UpdateText()
        {
            var box = ExteriorRing.BoundingBox;
            // The label is anchored at the box's bottom-right corner.
            _labelPoint.X = box.BottomRight.X;
            _labelPoint.Y = box.BottomRight.Y;
            Width = box.Width;
            Height = box.Height;
            // E.g. a 3 by 2 box shows area 6.000 μm² and perimeter 10.000 μm.
            Area = Width * Height;
            Perimeter = 2 * (Width + Height);

            string text = string.Empty;
            if (DisplayMeasureInfor)
            {
                text += $"{Application.Current.FindResource("Area")} {Area:F3} μm²\n" +
                        $"{Application.Current.FindResource("Perimeter")} {Perimeter:F3} μm";
            }

            if (DisplayRemarks && !string.IsNullOrEmpty(Description))
            {
                // When measurements are hidden the text starts with this line break.
                text += "\n " + Description;
            }
            _labelStyle.Text = text;
        }

        public override void CreateNewName()
        {
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
            {
                // Post-increment: this rectangle takes the current counter value and the page's
                // counter moves on; if the page model is no longer alive the name is left
                // unchanged.
                TypeSubIndex = model.CurMaxRectIndex++;
                this.Name = $"{Application.Current.FindResource("Rectangle")} {TypeSubIndex}";
            }
        }
    }
}
