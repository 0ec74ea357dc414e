// Stand-in for Mapsui 2.x Mapsui.UI navigation: INavigator/Navigator (acting at once on the viewport: durations and
// easings are accepted and not animated), ViewportLimiter and MinMax, MouseWheelAnimation, MapInfo, SwipedEventArgs.
using Mapsui.Geometries;
using Mapsui.Providers;
using Mapsui.Utilities;

namespace Mapsui.UI
{
    public interface INavigator
    {
        void NavigateTo(BoundingBox extent, long duration = 0, Easing easing = null);
        void NavigateTo(Point center, double resolution, long duration = 0, Easing easing = null);
        void ZoomTo(double resolution, long duration = 0, Easing easing = null);
        void ZoomTo(double resolution, Point centerOfZoomScreen, long duration = 0, Easing easing = null);
        void CenterOn(Point center, long duration = 0, Easing easing = null);
        void RotateTo(double rotation, long duration = 0, Easing easing = null);
        void FlingWith(double velocityX, double velocityY, long maxDuration);
        void StopRunningAnimation();
    }

    public class Navigator : INavigator
    {
        private readonly Map _map;
        private readonly IViewport _viewport;

        public Navigator(Map map, IViewport viewport)
        {
            _map = map;
            _viewport = viewport;
        }

        /// <summary>Centers on the extent and takes the resolution that fits all of it in the window.</summary>
        public void NavigateTo(BoundingBox extent, long duration = 0, Easing easing = null)
        {
            if (extent == null) return;
            _viewport.SetCenter(extent.Centroid);
            if (_viewport.Width > 0 && _viewport.Height > 0)
            {
                var resolution = Math.Max(extent.Width / _viewport.Width, extent.Height / _viewport.Height);
                if (resolution > 0) _viewport.SetResolution(resolution);
            }
        }

        public void NavigateTo(Point center, double resolution, long duration = 0, Easing easing = null)
        {
            _viewport.SetCenter(center);
            _viewport.SetResolution(resolution);
        }

        public void ZoomTo(double resolution, long duration = 0, Easing easing = null)
        {
            _viewport.SetResolution(resolution);
        }

        /// <summary>Zooms keeping the world position under the given screen position in place.</summary>
        public void ZoomTo(double resolution, Point centerOfZoomScreen, long duration = 0, Easing easing = null)
        {
            var anchor = _viewport.ScreenToWorld(centerOfZoomScreen);
            _viewport.SetResolution(resolution);
            var moved = _viewport.ScreenToWorld(centerOfZoomScreen);
            var center = _viewport.Center;
            _viewport.SetCenter(center.X + anchor.X - moved.X, center.Y + anchor.Y - moved.Y);
        }

        public void CenterOn(Point center, long duration = 0, Easing easing = null)
        {
            _viewport.SetCenter(center);
        }

        public void RotateTo(double rotation, long duration = 0, Easing easing = null)
        {
            _viewport.SetRotation(rotation);
        }

        /// <summary>Pans by the distance a fling at the given screen velocity (pixels per second) covers while
        /// slowing evenly to a stop within maxDuration milliseconds.</summary>
        public void FlingWith(double velocityX, double velocityY, long maxDuration)
        {
            if (maxDuration <= 0) return;
            var seconds = maxDuration / 1000.0;
            var dx = velocityX * seconds / 2;
            var dy = velocityY * seconds / 2;
            var from = new Point(_viewport.Width / 2, _viewport.Height / 2);
            _viewport.Transform(new Point(from.X + dx, from.Y + dy), from);
        }

        /// <summary>Nothing runs: every navigation is applied at once.</summary>
        public void StopRunningAnimation()
        {
        }
    }

    /// <summary>A range given by two values in either order.</summary>
    public class MinMax
    {
        public MinMax(double value1, double value2)
        {
            Min = Math.Min(value1, value2);
            Max = Math.Max(value1, value2);
        }

        public double Min { get; }
        public double Max { get; }
    }

    public class ViewportLimiter
    {
        /// <summary>Smallest and largest resolution allowed; null = no limit.</summary>
        public MinMax ZoomLimits { get; set; }

        public double LimitResolution(double resolution, double screenWidth, double screenHeight,
            IReadOnlyList<double> mapResolutions, BoundingBox mapEnvelope)
        {
            var limits = ZoomLimits;
            if (limits == null) return resolution;
            return Math.Clamp(resolution, limits.Min, limits.Max);
        }
    }

    public class MouseWheelAnimation
    {
        /// <summary>Duration of the zoom step in milliseconds.</summary>
        public int Duration { get; set; }

        public Easing Easing { get; }

        /// <summary>The resolution one wheel step leads to: the next of the map's resolutions in the wheel's
        /// direction, or half/double the current one beyond them.</summary>
        public double GetResolution(int mouseWheelDelta, IReadOnlyViewport viewport, Map map)
        {
            var current = viewport.Resolution;
            var resolutions = map?.Resolutions ?? new List<double>();
            if (mouseWheelDelta > 0)
            {
                var finer = resolutions.Where(r => r < current * (1 - 1e-9)).ToList();
                return finer.Count > 0 ? finer.Max() : current / 2;
            }
            if (mouseWheelDelta < 0)
            {
                var coarser = resolutions.Where(r => r > current * (1 + 1e-9)).ToList();
                return coarser.Count > 0 ? coarser.Min() : current * 2;
            }
            return current;
        }
    }

    public class MapInfo
    {
        public Point WorldPosition { get; set; }
        /// <summary>The topmost feature of a map-info layer at the position, or null.</summary>
        public IFeature Feature { get; set; }
    }

    public class SwipedEventArgs : EventArgs
    {
        public double VelocityX { get; }
        public double VelocityY { get; }
    }
}
