// Stand-in for Mapsui 2.x Mapsui.Providers.IFeature / Feature: a geometry with styles, a render cache and named attribute fields.
using Mapsui.Geometries;
using Mapsui.Styles;

namespace Mapsui.Providers
{
    public interface IFeature
    {
        IGeometry Geometry { get; }
        ICollection<IStyle> Styles { get; }
        /// <summary>Per-style cache of what the renderer made of the geometry; cleared when the geometry changes.</summary>
        IDictionary<IStyle, object> RenderedGeometry { get; }
        IEnumerable<string> Fields { get; }
        object this[string key] { get; }
    }

    public class Feature : IFeature
    {
        private readonly Dictionary<string, object> _fields = new();

        public Geometry Geometry { get; set; }

        IGeometry IFeature.Geometry => Geometry;

        public ICollection<IStyle> Styles { get; } = new List<IStyle>();

        public IDictionary<IStyle, object> RenderedGeometry { get; } = new Dictionary<IStyle, object>();

        public IEnumerable<string> Fields => _fields.Keys;

        public virtual object this[string key]
        {
            get => _fields.TryGetValue(key, out var value) ? value : null;
            set => _fields[key] = value;
        }
    }
}
