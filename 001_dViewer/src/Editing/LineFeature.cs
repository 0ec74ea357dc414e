/*
 * Defines a straight two-point measuring line. While drawing, the second point of its line string
 * follows the cursor. When one of its ends is dragged, only that end moves before the inherited
 * handling runs. The label shows the line length in μm next to the move handle, plus any remark.
 * New lines are named from the view model's line counter.
 */
using Mapsui.Geometries;
using Mapsui.Styles;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer.Editing
{
    class LineFeature : TwoVerticesFeature
    {
        public LineString LineString
        {
            get { return (LineString)Geometry; }
            set { Geometry = value; }
        }

        private double _length;
        public double Length
        {
            get { return _length; }
            set
            {
                if (_length != value)
                {
                    _length = value;
                    OnPropertyChanged(nameof(Length));
                }
            }
        }

        public LineFeature(Point worldPosition) : base(worldPosition)
        {
            // The line string holds its own copies, so its points are separate objects from
            // Vertice0 and Vertice1.
            var point = new List<Point>
            {
                Vertice0.Clone(),
                Vertice1.Clone()
            };
            LineString = new LineString(point);
        }

        public static LineFeature CreateFromText(string wkt, MapPageViewModel model)
        {
            LineString line = (LineString)Mapsui.Geometries.Geometry.GeomFromText(wkt);
            // Only the first two parsed vertices are used for the mark's vertices.
            var lf = new LineFeature(line.Vertices[0])
            {
                LineString = line,
                Vertice1 = line.Vertices[1].Clone()
            };
            lf.RenderedGeometry?.Clear();
            model.EditLayer.Add(lf);
            lf.CreateAuxiliaryDisplay(model);
            return lf;
        }

        public override void Drawing(Point point)
        {
            // Moves the line's end point itself; Vertice1 is left to the inherited Drawing.
            SetPointXY(LineString.Vertices[1], point);
            base.Drawing(point);
        }

        public override void Changing(Point moveVector)
        {
            var motionPoint = (Point)ControlledPoints.ChangingBoundaryFeature.Geometry;//当前拖拽的控制点
            var motionTargetPos = motionPoint + moveVector;//拖拽后的目标点
            Point forwardPoint = LineString.Vertices[0];
            Point backPoint = LineString.Vertices[1];
            // The start point moves only when it equals the dragged handle; every other handle
            // moves the end point.
            SetPointXY(forwardPoint.Equals(motionPoint) ? forwardPoint : backPoint, motionTargetPos);//目标点差异化赋值

            base.Changing(moveVector);
        }


        public override void UpdateText()
        {
            // The label sits 20 units right of the move handle and 20 units lower in Y.
            _labelPoint.X = ControlledPoints.MovePoint.X + 20;
            _labelPoint.Y = ControlledPoints.MovePoint.Y - 20;
            // For two points this is their straight distance. (0,0)–(3,4) gives 5.000.
            Length = LineString.Length;
            string text = string.Empty;
            if (DisplayMeasureInfor)
            {
                text += $"{Application.Current.FindResource("Length")} {Length:F3} μm";
            }

            if (DisplayRemarks && !string.IsNullOrEmpty(Description))
            {
                text += "\n " + Description;
            }
            _labelStyle.Text = text;
        }

        public override void CreateNewName()
        {
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
            {
                // Post-increment: the line takes the current counter value and the model's counter
                // advances. Nothing happens once the view model is gone.
                TypeSubIndex = model.CurMaxLineIndex++;
                this.Name = $"{Application.Current.FindResource("Line")} {TypeSubIndex}";
            }
        }
    }
}
