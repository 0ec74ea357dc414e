/*
 * Models cell-counting regions on a Mapsui map as polygon features in three shapes: rectangle,
 * ellipse and free closed curve. NewCountingArea picks the shape from the active EditMode at the
 * first click, and later pointer positions go to Drawing to reshape the polygon, while
 * CreateFromText rebuilds a region from WKT. Each shape has its own Area and Contains test; the
 * base class holds the marks counted inside, an undo cache of removed marks and the blue/red
 * selection outline.
 */
using d_Viewer.Editing;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer
{
    /// <summary>
    /// 细胞计数区域（矩形、椭圆、闭合曲线），区域内标注的细胞记在 CellMarks
    /// </summary>
    public abstract class CountingArea : Feature
    {
        public ObservableCollection<CellMark> CellMarks { get; } = new ObservableCollection<CellMark>();

        /// <summary>
        /// 撤销删除的标注，供恢复
        /// </summary>
        public List<CellMark> DeleteCache { get; } = new List<CellMark>();

        /// <summary>
        /// World point of the first click, kept as a copy so later changes to the caller's point do
        /// not move the region's anchor.
        /// </summary>
        protected readonly Point _startPoint;
        private readonly VectorStyle _style;
        private bool _isSelected;

        protected CountingArea(Point worldPosition)
        {
            _startPoint = worldPosition.Clone();
            _style = new VectorStyle
            {
                Line = new Pen(Color.Blue, 2) { PenStyle = PenStyle.Solid },
                Outline = new Pen(Color.Blue, 2) { PenStyle = PenStyle.Solid },
                Fill = null
            };
            Styles.Add(_style);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                var color = value ? Color.Red : Color.Blue;
                _style.Line.Color = color;
                _style.Outline.Color = color;
                // Clearing the cached rendered geometry makes the map redraw the outline in the
                // new color.
                RenderedGeometry?.Clear();
            }
        }

        protected Polygon Polygon => (Polygon)Geometry;

        public abstract double Area { get; }

        public abstract bool Contains(Point point);

        public abstract void Drawing(Point point);

        public static CountingArea NewCountingArea(EditMode editMode, Point worldPosition, CountingAreaManager manager)
        {
            switch (editMode)
            {
                case EditMode.DrawingRectangle:
                    return new RectCountArea(worldPosition);
                case EditMode.DrawingEllipse:
                    return new EllipseCountArea(worldPosition);
                case EditMode.DrawingClosedCurve:
                    return new ClosedCurveCountArea(worldPosition);
                default:
                    // Any other mode, including None and the point or line tools, yields null, so
                    // callers must check the result.
                    return null;
            }
        }

        /// <summary>
        /// 删除最后一个标注（撤销）
        /// </summary>
        public bool DeleteLastMark(WritableLayer layer)
        {
            if (CellMarks.Count == 0)
            {
                return false;
            }
            // Undo is last-in-first-out: the newest mark leaves CellMarks and the layer and is
            // pushed onto DeleteCache, from which RestoreLastMark pops it back.
            var mark = CellMarks[CellMarks.Count - 1];
            CellMarks.RemoveAt(CellMarks.Count - 1);
            layer.TryRemove(mark);
            DeleteCache.Add(mark);
            layer.DataHasChanged();
            return true;
        }

        /// <summary>
        /// 恢复最后删除的标注（重做）
        /// </summary>
        public bool RestoreLastMark(WritableLayer layer)
        {
            if (DeleteCache.Count == 0)
            {
                return false;
            }
            var mark = DeleteCache[DeleteCache.Count - 1];
            DeleteCache.RemoveAt(DeleteCache.Count - 1);
            CellMarks.Add(mark);
            layer.Add(mark);
            layer.DataHasChanged();
            return true;
        }

        protected static Polygon PolygonFromText(string wkt)
        {
            return (Polygon)Mapsui.Geometries.Geometry.GeomFromText(wkt);
        }

        protected static Polygon NewPolygon(IEnumerable<Point> points)
        {
            return new Polygon() { ExteriorRing = new LinearRing(points) };
        }
    }

    /// <summary>
    /// 矩形计数区域
    /// </summary>
    public class RectCountArea : CountingArea
    {
        public RectCountArea(Point worldPosition) : base(worldPosition)
        {
            Drawing(worldPosition);
        }

        public static RectCountArea CreateFromText(string wkt)
        {
            var polygon = PolygonFromText(wkt);
            // The constructor first builds a zero-size rectangle at the box's top-left; the
            // initializer then replaces it with the parsed polygon.
            return new RectCountArea(polygon.BoundingBox.TopLeft) { Geometry = polygon };
        }

        public override double Area => Polygon.BoundingBox.Width * Polygon.BoundingBox.Height;

        public override bool Contains(Point point)
        {
            var box = Polygon.BoundingBox;
            // Mapsui's BoundingBox has Y growing upward, so TopLeft holds the largest Y and
            // BottomRight the smallest; points on the edges count as inside.
            return point.X >= box.TopLeft.X && point.X <= box.BottomRight.X
                && point.Y >= box.BottomRight.Y && point.Y <= box.TopLeft.Y;
        }

        public override void Drawing(Point point)
        {
            // The start point stays fixed as one corner and the pointer gives the opposite corner;
            // the first point is repeated to close the ring.
            Geometry = NewPolygon(new List<Point>
            {
                _startPoint.Clone(),
                new Point(point.X, _startPoint.Y),
                new Point(point.X, point.Y),
                new Point(_startPoint.X, point.Y),
                _startPoint.Clone(),
            });
        }
    }

    /// <summary>
    /// 椭圆计数区域，以第一次点击为中心
    /// </summary>
    public class EllipseCountArea : CountingArea
    {
        public EllipseCountArea(Point worldPosition) : base(worldPosition)
        {
            Drawing(worldPosition);
        }

        public static EllipseCountArea CreateFromText(string wkt)
        {
            var polygon = PolygonFromText(wkt);
            return new EllipseCountArea(polygon.BoundingBox.Centroid) { Geometry = polygon };
        }

        /// <summary>
        /// Ellipse area π·a·b from the box half-sizes, e.g. a 4 by 2 box gives π·2·1 ≈ 6.283.
        /// </summary>
        public override double Area => Polygon.BoundingBox.Width / 2 * (Polygon.BoundingBox.Height / 2) * Math.PI;

        public override bool Contains(Point point)
        {
            var box = Polygon.BoundingBox;
            double a = box.Width / 2;
            double b = box.Height / 2;
            // A box with no width or height would make the divisions below meaningless, so it
            // contains nothing.
            if (a <= 0 || b <= 0)
            {
                return false;
            }
            // Offsets from the box center scaled by the half-sizes; inside means dx²+dy² ≤ 1, e.g.
            // in a 4 by 2 box a point 1 unit right of center gives 0.25.
            double dx = (point.X - (box.TopLeft.X + a)) / a;
            double dy = (point.Y - (box.BottomRight.Y + b)) / b;
            return dx * dx + dy * dy <= 1;
        }

        public override void Drawing(Point point)
        {
            // The ellipse is sized by the absolute X and Y distances from the start point, and 100
            // is passed to GetBoundaryPoints to build the polygon.
            var ellipse = new Ellipse(Math.Abs(point.X - _startPoint.X), Math.Abs(point.Y - _startPoint.Y))
            {
                topLeftPoint = _startPoint
            };
            Geometry = NewPolygon(ellipse.GetBoundaryPoints(100));
        }
    }

    /// <summary>
    /// 闭合曲线计数区域
    /// </summary>
    public class ClosedCurveCountArea : CountingArea
    {
        public ClosedCurveCountArea(Point worldPosition) : base(worldPosition)
        {
            // The ring starts with only the start point; each Drawing call appends one vertex.
            Geometry = NewPolygon(new List<Point> { _startPoint.Clone() });
        }

        public LinearRing LinearRing => Polygon.ExteriorRing;

        public static ClosedCurveCountArea CreateFromText(string wkt)
        {
            var polygon = PolygonFromText(wkt);
            return new ClosedCurveCountArea(polygon.ExteriorRing.Vertices[0]) { Geometry = polygon };
        }

        public override double Area => Polygon.Area;

        /// <summary>
        /// 射线法判断点是否在曲线内
        /// </summary>
        public override bool Contains(Point point)
        {
            var vertices = LinearRing.Vertices;
            bool inside = false;
            // j trails i, so every edge is tested, including the one from the last vertex back to
            // the first even though the ring is never closed explicitly. An edge counts only if it
            // straddles the horizontal line through the point, which also keeps its Y difference
            // nonzero for the division; each crossing right of the point flips inside, so an odd
            // count means inside.
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                if ((vertices[i].Y > point.Y) != (vertices[j].Y > point.Y)
                    && point.X < (vertices[j].X - vertices[i].X) * (point.Y - vertices[i].Y) / (vertices[j].Y - vertices[i].Y) + vertices[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public override void Drawing(Point point)
        {
            // Vertices are appended to the existing ring in place; the copy keeps later changes to
            // the caller's point out of the curve.
            LinearRing.Vertices.Add(point.Clone());
        }
    }

    /// <summary>
    /// 细胞标注点，样式取自细胞标注图层
    /// </summary>
    public class CellMark : Feature
    {
    }
}
