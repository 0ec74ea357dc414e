/*
 * Base for two-point marks: both vertices start at the click, Drawing moves only the second, and
 * dragging an end keeps the move handle at the midpoint and refreshes the label.
 */
using Mapsui.Geometries;
using Mapsui.Layers;

namespace d_Viewer.Editing
{
    /// <summary>
    /// 持有两个顶点标志的标记要素（直线、箭线）
    /// </summary>
    public abstract class TwoVerticesFeature : MarkFeature
    {
        public Point Vertice0;
        public Point Vertice1;

        public TwoVerticesFeature(Point worldPosition)
        {
            Vertice0 = worldPosition.Clone();
            Vertice1 = worldPosition.Clone();
        }

        public override void CreateControlledFeatures(WritableLayer layer)
        {
            // ControlledPoints must exist before UpdateMovePoint uses it; the vertex objects
            // themselves are registered as the two boundary points.
            ControlledPoints = new ControlledPoints(this);
            UpdateMovePoint();
            ControlledPoints.AddBoundaryPoint(Vertice0);
            ControlledPoints.AddBoundaryPoint(Vertice1);
            ControlledPoints.CreateFeatures(layer);
        }

        /// <summary>
        /// 绘制时第二个顶点跟随鼠标
        /// </summary>
        public override void Drawing(Point point)
        {
            SetPointXY(Vertice1, point);
        }

        /// <summary>
        /// 拖动端点变形，移动点保持在两端点中间
        /// </summary>
        public override void Changing(Point moveVector)
        {
            var motionPoint = (Point)ControlledPoints.ChangingBoundaryFeature.Geometry;
            SetPointXY(motionPoint, motionPoint + moveVector);
            UpdateMovePoint();
            UpdateText();
        }

        private void UpdateMovePoint()
        {
            // Midpoint of the two vertices, e.g. (0,0) and (4,2) give (2,1).
            ControlledPoints.SetMovePointXY(Vertice0.X + (Vertice1.X - Vertice0.X) / 2, Vertice0.Y + (Vertice1.Y - Vertice0.Y) / 2);
        }
    }
}
