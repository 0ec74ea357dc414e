/*
 * Builds a single-point mark drawn as a filled symbol. Its geometry is its one vertex, and its
 * only handle is a move handle on that vertex. Drawing and corner dragging do nothing, and its
 * label shows only the remark.
 */
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Styles;
using System;
using System.Windows;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer.Editing
{
    class OneVerticeFeature : MarkFeature
    {
        public Point Vertice;

        public OneVerticeFeature(Point worldPosition)
        {
            Vertice = worldPosition.Clone();
            // Geometry and Vertice are the same object, so moving the point moves the drawn
            // symbol.
            Geometry = Vertice;
            // This type is not in LineWidth's line-type list, so this zeroes the Outline pen
            // width.
            LineWidth = 0;
            // Added second, after the base VectorStyle. MarkColor recolours this fill through
            // index 1.
            Styles.Add(new SymbolStyle() { SymbolScale = Convert.ToSingle(0.6), Fill = new Brush() { Color = Mapsui.Styles.Color.Blue } });
        }

        public static OneVerticeFeature CreateFromText(string wkt, MapPageViewModel model)
        {
            var of = new OneVerticeFeature((Point)Mapsui.Geometries.Geometry.GeomFromText(wkt));
            model.EditLayer.Add(of);
            of.CreateAuxiliaryDisplay(model);
            return of;
        }

        public override void CreateControlledFeatures(WritableLayer layer)
        {
            ControlledPoints = new ControlledPoints(this);
            // No boundary points are added, so the point can only be moved as a whole, never
            // resized.
            ControlledPoints.SetMovePointXY(Vertice);
            ControlledPoints.CreateFeatures(layer);
        }

        public override void Drawing(Point point)
        {

        }

        public override void Changing(Point moveVector)
        {

        }

        public override void UpdateText()
        {
            _labelPoint.X = ControlledPoints.MovePoint.X + 20;
            _labelPoint.Y = ControlledPoints.MovePoint.Y - 20;

            string text = string.Empty;

            // The remark has no prefix, because no measurement text comes before it.
            if (DisplayRemarks && !string.IsNullOrEmpty(Description))
            {
                text += Description;
            }
            _labelStyle.Text = text;
        }

        public override void CreateNewName()
        {
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
            {
                // Takes its number from, and advances, the same CurMaxLineIndex counter that
                // LineFeature uses.
                TypeSubIndex = model.CurMaxLineIndex++;
                this.Name = $"{Application.Current.FindResource("Mark2")} {TypeSubIndex}";
            }
        }


    }
}
