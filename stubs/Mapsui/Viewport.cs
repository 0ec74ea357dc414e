// Stand-in for Mapsui 2.x Mapsui.IReadOnlyViewport / IViewport / Viewport / LimitedViewport: the view state
// (center, resolution in world units per pixel, rotation in degrees, size in pixels) and the world<->screen
// transforms. World Y grows upwards, screen Y downwards; a positive rotation turns the map clockwise on screen.
using System.ComponentModel;
using Mapsui.Geometries;

namespace Mapsui
{
    public interface IReadOnlyViewport
    {
        Point Center { get; }
        double Resolution { get; }
        double Width { get; }
        double Height { get; }
        /// <summary>World envelope of the window (of its rotated corners when rotated).</summary>
        BoundingBox Extent { get; }
        /// <summary>World positions of the window's four corners.</summary>
        Quad WindowExtent { get; }
        Point ScreenToWorld(Point position);
        Point ScreenToWorld(double x, double y);
        Point WorldToScreen(Point position);
        Point WorldToScreen(double x, double y);
        event PropertyChangedEventHandler ViewportChanged;
    }

    public interface IViewport : IReadOnlyViewport
    {
        void SetCenter(double x, double y);
        void SetCenter(Point center);
        void SetResolution(double resolution);
        void SetRotation(double rotation);
        void SetSize(double width, double height);
        void Transform(Point positionScreen, Point previousPositionScreen, double deltaResolution = 1, double deltaRotation = 0);
    }

    public class Viewport : IViewport
    {
        private double _centerX;
        private double _centerY;
        private double _resolution;
        private double _rotation;
        private double _width;
        private double _height;

        public event PropertyChangedEventHandler ViewportChanged;

        public Point Center => new Point(_centerX, _centerY);
        public double Resolution => _resolution;
        public double Width => _width;
        public double Height => _height;

        /// <summary>True once it has a size and a resolution, i.e. shows something.</summary>
        public bool IsInitialized => _width > 0 && _height > 0 && _resolution > 0;

        public Quad WindowExtent => new Quad(ScreenToWorld(0, 0), ScreenToWorld(_width, 0), ScreenToWorld(_width, _height), ScreenToWorld(0, _height));

        public BoundingBox Extent => WindowExtent.ToBoundingBox();

        public Point ScreenToWorld(Point position) => ScreenToWorld(position.X, position.Y);

        public Point ScreenToWorld(double x, double y)
        {
            var dx = x - _width / 2;
            var dy = y - _height / 2;
            var (sin, cos) = SinCos();
            var ux = dx * cos + dy * sin;
            var uy = -dx * sin + dy * cos;
            return new Point(_centerX + ux * _resolution, _centerY - uy * _resolution);
        }

        public Point WorldToScreen(Point position) => WorldToScreen(position.X, position.Y);

        public Point WorldToScreen(double x, double y)
        {
            if (_resolution == 0) return new Point(_width / 2, _height / 2);
            var sx = (x - _centerX) / _resolution;
            var sy = (_centerY - y) / _resolution;
            var (sin, cos) = SinCos();
            return new Point(sx * cos - sy * sin + _width / 2, sx * sin + sy * cos + _height / 2);
        }

        public void SetCenter(double x, double y)
        {
            if (x == _centerX && y == _centerY) return;
            _centerX = x;
            _centerY = y;
            OnViewportChanged(nameof(Center));
        }

        public void SetCenter(Point center) => SetCenter(center.X, center.Y);

        public virtual void SetResolution(double resolution)
        {
            if (resolution == _resolution || double.IsNaN(resolution) || resolution <= 0) return;
            _resolution = resolution;
            OnViewportChanged(nameof(Resolution));
        }

        public void SetRotation(double rotation)
        {
            if (rotation == _rotation) return;
            _rotation = rotation;
            OnViewportChanged("Rotation");
        }

        public void SetSize(double width, double height)
        {
            if (width == _width && height == _height) return;
            _width = width;
            _height = height;
            OnViewportChanged(nameof(Width));
            OnViewportChanged(nameof(Height));
        }

        /// <summary>Pans so that the world position under previousPositionScreen moves under positionScreen,
        /// then scales the resolution by 1/deltaResolution and rotates by deltaRotation around positionScreen.</summary>
        public virtual void Transform(Point positionScreen, Point previousPositionScreen, double deltaResolution = 1, double deltaRotation = 0)
        {
            var previous = ScreenToWorld(previousPositionScreen);
            var current = ScreenToWorld(positionScreen);
            SetCenter(_centerX + previous.X - current.X, _centerY + previous.Y - current.Y);

            if (deltaResolution == 1 && deltaRotation == 0) return;
            var anchor = ScreenToWorld(positionScreen);
            if (deltaResolution != 1 && deltaResolution > 0) SetResolution(_resolution / deltaResolution);
            if (deltaRotation != 0) SetRotation(_rotation + deltaRotation);
            var moved = ScreenToWorld(positionScreen);
            SetCenter(_centerX + anchor.X - moved.X, _centerY + anchor.Y - moved.Y);
        }

        private void OnViewportChanged(string propertyName) =>
            ViewportChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private (double sin, double cos) SinCos()
        {
            var radians = _rotation * Math.PI / 180;
            return (Math.Sin(radians), Math.Cos(radians));
        }
    }

    /// <summary>A viewport whose resolution is kept within the limits of its map's limiter.</summary>
    public class LimitedViewport : Viewport
    {
        public Map Map { get; set; }

        /// <summary>
        /// Only the resolution passes through the limiter in this stub, whereas Mapsui's
        /// LimitedViewport also keeps the center within the limiter's pan limits.
        /// </summary>
        public override void SetResolution(double resolution)
        {
            if (Map?.Limiter != null)
            {
                resolution = Map.Limiter.LimitResolution(resolution, Width, Height, Map.Resolutions, Map.Envelope);
            }
            base.SetResolution(resolution);
        }
    }
}
