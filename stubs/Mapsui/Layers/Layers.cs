// Stand-in for Mapsui 2.x Mapsui.Layers: ILayer, BaseLayer and WritableLayer (an in-memory, editable feature layer).
using Mapsui.Geometries;
using Mapsui.Providers;
using Mapsui.Styles;

namespace Mapsui.Layers
{
    public interface ILayer
    {
        double Opacity { get; }
        bool Enabled { get; }
        IStyle Style { get; }
        bool IsMapInfoLayer { get; }
        BoundingBox Envelope { get; }
        IReadOnlyList<double> Resolutions { get; }
        IEnumerable<IFeature> GetFeaturesInView(BoundingBox box, double resolution);
    }

    public abstract class BaseLayer : ILayer
    {
        public string Name { get; set; }
        public double Opacity { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public bool Busy { get; protected set; }
        public IStyle Style { get; set; }
        public bool IsMapInfoLayer { get; set; }
        public abstract BoundingBox Envelope { get; }
        public virtual IReadOnlyList<double> Resolutions => Array.Empty<double>();
        public abstract IEnumerable<IFeature> GetFeaturesInView(BoundingBox box, double resolution);
        public event EventHandler DataChanged;

        protected void OnDataChanged() => DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public class WritableLayer : BaseLayer
    {
        private readonly List<IFeature> _features = new();

        public void Add(IFeature feature)
        {
            lock (_features) _features.Add(feature);
        }

        public IEnumerable<IFeature> GetFeatures()
        {
            lock (_features) return _features.ToList();
        }

        public bool TryRemove(IFeature feature, Func<IFeature, IFeature, bool> compare = null)
        {
            lock (_features)
            {
                var index = compare == null
                    ? _features.FindIndex(f => ReferenceEquals(f, feature))
                    : _features.FindIndex(f => compare(f, feature));
                if (index < 0) return false;
                _features.RemoveAt(index);
                return true;
            }
        }

        /// <summary>Tells listeners (the map control) that features were added, removed or changed.</summary>
        public void DataHasChanged() => OnDataChanged();

        public override BoundingBox Envelope
        {
            get
            {
                BoundingBox box = null;
                foreach (var f in GetFeatures())
                {
                    var b = f.Geometry?.BoundingBox;
                    if (b != null) box = box == null ? b : box.Join(b);
                }
                return box;
            }
        }

        public override IEnumerable<IFeature> GetFeaturesInView(BoundingBox box, double resolution) =>
            GetFeatures().Where(f => f.Geometry?.BoundingBox is BoundingBox b && (box == null || box.Intersects(b)));
    }
}
