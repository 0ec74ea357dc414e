// Stand-in for Mapsui.UI.Wpf 2.x MapControl, RenderMode and WindowsPointExtensions: a WPF Grid holding the Map,
// its LimitedViewport (sized to the control) and Navigator, with hit-testing (GetMapInfo). Rendering is a plain
// stand-in: it paints the map's background colour only; the refresh calls just invalidate the control.
using System.Windows.Controls;
using System.Windows.Media;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using Point = Mapsui.Geometries.Point;

namespace Mapsui.UI.Wpf
{
    public enum RenderMode
    {
        Wpf,
    }

    public static class WindowsPointExtensions
    {
        public static Point ToMapsui(this System.Windows.Point point) => new Point(point.X, point.Y);
    }

    public class MapControl : Grid
    {
        /// <summary>Symbol diameter in pixels at SymbolScale 1, used to hit point features.</summary>
        private const double SymbolSize = 32;
        /// <summary>Pixels around a line or outline that still count as a hit.</summary>
        private const double LineTolerance = 4;

        private readonly LimitedViewport _viewport = new LimitedViewport();
        private Map _map;

        public MapControl()
        {
            Map = new Map();
            SizeChanged += (s, e) =>
            {
                _viewport.SetSize(ActualWidth, ActualHeight);
                InitializeViewportIfNeeded();
                RefreshGraphics();
            };
        }

        public Map Map
        {
            get => _map;
            private set
            {
                if (_map != null) _map.Layers.CollectionChanged -= Layers_CollectionChanged;
                _map = value ?? new Map();
                _map.Layers.CollectionChanged += Layers_CollectionChanged;
                _viewport.Map = _map;
                Navigator = new Navigator(_map, _viewport);
                InitializeViewportIfNeeded();
                RefreshGraphics();
            }
        }

        public IReadOnlyViewport Viewport => _viewport;

        public INavigator Navigator { get; private set; }

        public MouseWheelAnimation MouseWheelAnimation { get; } = new MouseWheelAnimation();

        public RenderMode RenderMode { get; set; }

        /// <summary>Raised for a swipe gesture (this stand-in detects none).</summary>
#pragma warning disable CS0067
        public event EventHandler<SwipedEventArgs> Fling;
#pragma warning restore CS0067

        /// <summary>World position of a screen position and the topmost feature of a map-info layer found there.</summary>
        public MapInfo GetMapInfo(Point screenPosition, int margin = 0)
        {
            // This stub finds hits geometrically, unlike Mapsui, which hands the test to its
            // renderer: a feature counts when its geometry lies within a pixel tolerance times the
            // resolution. For example, a point drawn with SymbolScale 1 gets 16 pixels, so at
            // resolution 10 it is hit within 160 world units.
            var info = new MapInfo { WorldPosition = _viewport.ScreenToWorld(screenPosition) };
            var resolution = _viewport.Resolution > 0 ? _viewport.Resolution : 1;

            foreach (var layer in _map.Layers.ToList().AsEnumerable().Reverse())
            {
                if (!layer.Enabled || !layer.IsMapInfoLayer || layer.Opacity <= 0) continue;
                foreach (var feature in layer.GetFeaturesInView(null, resolution).Reverse())
                {
                    if (IsHit(layer, feature, info.WorldPosition, resolution, margin))
                    {
                        info.Feature = feature;
                        return info;
                    }
                }
            }
            return info;
        }

        private static bool IsHit(ILayer layer, IFeature feature, Point world, double resolution, int margin)
        {
            var geometry = feature.Geometry;
            if (geometry == null) return false;
            var styles = feature.Styles.Count > 0 ? feature.Styles.ToList() : new List<IStyle> { layer.Style };
            styles.RemoveAll(s => s == null || !s.Enabled || s.Opacity <= 0);
            if (styles.Count == 0) return false;

            double tolerancePixels = margin;
            if (geometry is Point)
            {
                var scale = styles.OfType<SymbolStyle>().Select(s => s.SymbolScale).DefaultIfEmpty(1).Max();
                tolerancePixels = Math.Max(tolerancePixels, SymbolSize * scale / 2);
            }
            else
            {
                var penWidth = styles.OfType<VectorStyle>().SelectMany(s => new[] { s.Line?.Width ?? 0, s.Outline?.Width ?? 0 }).DefaultIfEmpty(1).Max();
                tolerancePixels = Math.Max(tolerancePixels, penWidth / 2 + LineTolerance);
            }
            return geometry.Distance(world) <= tolerancePixels * resolution;
        }

        public void RefreshData(ChangeType changeType = ChangeType.Continuous)
        {
            // In this stub, RefreshData only invalidates the control and ignores changeType,
            // whereas Mapsui's MapControl also asks the map's layers to fetch data for the current
            // extent and resolution.
            InvalidateVisual();
        }

        public void RefreshGraphics()
        {
            // Painting stops at the map's background colour here, or white when BackColor is null,
            // whereas Mapsui's MapControl renders every enabled layer onto the control.
            var c = _map.BackColor ?? Mapsui.Styles.Color.White;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)c.A, (byte)c.R, (byte)c.G, (byte)c.B));
            InvalidateVisual();
        }

        public void Refresh()
        {
            RefreshData();
            RefreshGraphics();
        }

        public void ForceUpdate()
        {
            RefreshGraphics();
            UpdateLayout();
        }

        private System.Windows.Point? _previousMousePosition;

        /// <summary>Left-button drag pans the view (unless the map's PanLock is set); the wheel zooms at the mouse.</summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _previousMousePosition = e.GetPosition(this);
            CaptureMouse();
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_previousMousePosition == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var current = e.GetPosition(this);
            if (!_map.PanLock)
            {
                _viewport.Transform(current.ToMapsui(), _previousMousePosition.Value.ToMapsui());
                RefreshGraphics();
            }
            _previousMousePosition = current;
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _previousMousePosition = null;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var resolution = MouseWheelAnimation.GetResolution(e.Delta, _viewport, _map);
            Navigator.ZoomTo(resolution, e.GetPosition(this).ToMapsui(), MouseWheelAnimation.Duration, MouseWheelAnimation.Easing);
            RefreshGraphics();
        }

        private void Layers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            InitializeViewportIfNeeded();
            RefreshGraphics();
        }

        /// <summary>The first time the control has a size and the map an envelope, shows the whole envelope.</summary>
        private void InitializeViewportIfNeeded()
        {
            if (_viewport.IsInitialized || _viewport.Width <= 0 || _viewport.Height <= 0) return;
            var envelope = _map.Envelope;
            if (envelope == null || envelope.Width <= 0 && envelope.Height <= 0) return;
            Navigator.NavigateTo(envelope);
        }
    }
}
