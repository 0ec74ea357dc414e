/*
 * Base for marks that own four corner points: rectangles and ellipses. It adds the corner handles
 * and the corner-drag resize they share. When handles are created, the corners go into the
 * ControlledPoints boundary list in order 0–3, and a move handle is placed at the box centre.
 * During a drag, Changing clamps the target so the shape cannot flip, and scales the geometry and
 * move handle about the opposite corner. It then slides the two neighbouring corners, moves the
 * dragged corner last, and refreshes the label.
 */
using d_Viewer.ExtensionMethods;
using Mapsui.Geometries;
using Mapsui.Layers;
using System;
using System.Collections.Generic;

namespace d_Viewer.Editing
{
    /// <summary>
    /// 持有四个顶点标志的标记要素
    /// </summary>
    public abstract class FourVerticesFeature : MarkFeature
    {
        /// <summary>
        /// All four start as separate copies of the press position. Their order matters because
        /// DiagonalPoint and NextPoint step through the boundary list by index.
        /// </summary>
        public Point Vertice0;
        public Point Vertice1;
        public Point Vertice2;
        public Point Vertice3;

        public FourVerticesFeature(Point worldPosition)
        {
            Vertice0 = worldPosition.Clone();
            Vertice1 = worldPosition.Clone();
            Vertice2 = worldPosition.Clone();
            Vertice3 = worldPosition.Clone();
        }

        public override void CreateControlledFeatures(WritableLayer layer)
        {
            ControlledPoints = new ControlledPoints(this);
            // The move handle sits halfway along the Vertice0–Vertice2 diagonal. Corners (0,0) and
            // (100,60) put it at (50,30).
            ControlledPoints.SetMovePointXY(Vertice0.X + (Vertice2.X - Vertice0.X) / 2, Vertice0.Y + (Vertice2.Y - Vertice0.Y) / 2);
            ControlledPoints.AddBoundaryPoint(Vertice0);
            ControlledPoints.AddBoundaryPoint(Vertice1);
            ControlledPoints.AddBoundaryPoint(Vertice2);
            ControlledPoints.AddBoundaryPoint(Vertice3);
            ControlledPoints.CreateFeatures(layer);
        }

        public override void Changing(Point moveVector)
        {
            double xAxisScale = 1;  //x轴缩放比例
            double yAxisScale = 1;  //y轴缩放比例

            var motionPoint = (Point)ControlledPoints.ChangingBoundaryFeature.Geometry;
            var motionTargetPos = motionPoint + moveVector;
            // LimitBoundary edits motionTargetPos in place, so every later step uses the clamped
            // target.
            LimitBoundary(motionPoint, motionTargetPos);
            Point origin = DiagonalPoint(motionPoint);
            // With origin X = 0, a corner moving from X = 100 to X = 150 gives xAxisScale 1.5, and
            // every vertex X doubles its distance from 0 by that ratio.
            ScaleRatio(origin, motionPoint, motionTargetPos, ref xAxisScale, ref yAxisScale);
            foreach (var point in Geometry.MainVertices())
            {
                Scale(point, origin, xAxisScale, yAxisScale);
            }
            // The move handle is scaled like the vertices, so it stays at the same relative place
            // inside the shape.
            Scale(ControlledPoints.MovePoint, origin, xAxisScale, yAxisScale);
            // This must run before the dragged corner is moved. The neighbour test compares
            // against the corner's old coordinates.
            MoveNextBoundaryPoints(motionPoint, motionTargetPos);

            SetPointXY(motionPoint, motionTargetPos);
            UpdateText();
        }

        /// <summary>
        /// 边界限制
        /// </summary>
        /// <param name="motionPoint"></param>
        /// <param name="motionTargetPos"></param>
        /// <remarks>不限制会导致图形翻转</remarks>
        private void LimitBoundary(Point motionPoint, Point motionTargetPos)
        {
            // Minimum gap, in map units, kept between the dragged corner and its opposite corner
            // on each axis.
            int offset = 10;    //偏差

            Point point = DiagonalPoint(motionPoint);//对角点

            //X方向不能超越对角点
            if (point.X >= motionPoint.X)
            {
                // Example: opposite corner X = 50, dragged corner X = 0, target X = 45. The target
                // is clamped to 40, keeping the dragged corner on its own side.
                if (motionTargetPos.X >= point.X - offset)
                {
                    motionTargetPos.X = point.X - offset;
                }
            }
            else
            {
                if (motionTargetPos.X <= point.X + offset)
                {
                    motionTargetPos.X = point.X + offset;
                }
            }
            //Y方向不能超越对角点
            if (point.Y <= motionPoint.Y)
            {
                if (motionTargetPos.Y <= point.Y + offset)
                {
                    motionTargetPos.Y = point.Y + offset;
                }
            }
            else
            {
                if (motionTargetPos.Y >= point.Y - offset)
                {
                    motionTargetPos.Y = point.Y - offset;
                }
            }
        }

        /// <summary>
        /// 对角点
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        /// <remarks>矩形或椭圆对角点在控制点的索引值始终为“自身索引+2”</remarks>
        private Point DiagonalPoint(Point point)
        {
            // The corners are stored cyclically, so +2 wraps to the opposite corner: index 3 gives
            // 5 % 4 = 1.
            int index = ControlledPoints.BoundaryPoints.IndexOf(point) + 2;

            return ControlledPoints.BoundaryPoints[index % 4];
        }

        /// <summary>
        /// 缩放比例
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="pointBefore"></param>
        /// <param name="pointAfter"></param>
        /// <param name="xAxisScale"></param>
        /// <param name="yAxisScale"></param>
        private void ScaleRatio(Point origin, Point pointBefore, Point pointAfter, ref double xAxisScale, ref double yAxisScale)
        {
            // Each axis has its own ratio, so a corner drag can stretch width and height by
            // different amounts.
            xAxisScale = (origin.X - pointAfter.X) / (origin.X - pointBefore.X);
            yAxisScale = (origin.Y - pointAfter.Y) / (origin.Y - pointBefore.Y);
        }

        private void Scale(Point scalePoint, Point origin, double xAxisScale, double yAxisScale)
        {
            // Keeps the origin fixed and multiplies each point's offset from it. Offset 40 with
            // scale 0.5 becomes 20.
            scalePoint.X = origin.X + (scalePoint.X - origin.X) * xAxisScale;
            scalePoint.Y = origin.Y + (scalePoint.Y - origin.Y) * yAxisScale;
        }

        private Point NextPoint(Point point, int offset = 1)
        {
            int index = ControlledPoints.BoundaryPoints.IndexOf(point) + offset;

            return ControlledPoints.BoundaryPoints[index % 4];
        }

        private void MoveNextBoundaryPoints(Point boundaryPoint, Point targetPos)
        {
            List<Point> points = new();
            points.Add(NextPoint(boundaryPoint, 1));
            // Offset 3 wraps to the previous corner, so the list holds both neighbours of the
            // dragged corner.
            points.Add(NextPoint(boundaryPoint, 3));
            foreach (Point point in points)
            {
                // The neighbour sharing the dragged corner's Y takes the new Y, and the one
                // sharing its X takes the new X. The match is exact equality, so a corner matching
                // neither is left where it is.
                if (point.Y == boundaryPoint.Y)
                {
                    point.Y = targetPos.Y;
                }
                else if (point.X == boundaryPoint.X)
                {
                    point.X = targetPos.X;
                }
            }
        }
    }
}
