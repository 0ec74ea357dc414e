// Stand-in for Mapsui 2.x Mapsui.Map (and Mapsui.Layers.LayerCollection, Mapsui.ChangeType): the layers shown,
// their joint envelope and resolutions, background colour, locks and the zoom limiter.
using System.Collections.ObjectModel;
using Mapsui.Geometries;
using Mapsui.Layers;
using Mapsui.Projection;
using Mapsui.Styles;
using Mapsui.UI;

namespace Mapsui
{
    public enum ChangeType
    {
        Continuous,
    }

    public class Map
    {
        public LayerCollection Layers { get; } = new LayerCollection();

        public ViewportLimiter Limiter { get; } = new ViewportLimiter();

        public Color BackColor { get; set; } = Color.White;

        public string CRS { get; set; }

        public ITransformation Transformation { get; set; }

        /// <summary>When set, the view is not to be panned by the user.</summary>
        public bool PanLock { get; set; }

        /// <summary>Union of the envelopes of the enabled layers (null when none has one).</summary>
        public BoundingBox Envelope
        {
            get
            {
                BoundingBox box = null;
                foreach (var layer in Layers.ToList())
                {
                    if (!layer.Enabled) continue;
                    var b = layer.Envelope;
                    if (b != null) box = box == null ? b : box.Join(b);
                }
                return box;
            }
        }

        /// <summary>Resolutions of the first layer that has any (e.g. the tile layer), finest first.</summary>
        public IReadOnlyList<double> Resolutions
        {
            get
            {
                foreach (var layer in Layers.ToList())
                {
                    var resolutions = layer.Resolutions;
                    if (resolutions != null && resolutions.Count > 0) return resolutions.OrderBy(r => r).ToList();
                }
                return new List<double>();
            }
        }
    }
}

namespace Mapsui.Layers
{
    public class LayerCollection : ObservableCollection<ILayer>
    {
    }
}
