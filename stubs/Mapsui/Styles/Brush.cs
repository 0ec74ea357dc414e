// Stand-in for Mapsui 2.x Mapsui.Styles.Brush: a solid fill colour.
namespace Mapsui.Styles
{
    public class Brush
    {
        public Brush()
        {
        }

        public Brush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }
}
