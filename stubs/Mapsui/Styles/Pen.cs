// Stand-in for Mapsui 2.x Mapsui.Styles.Pen and PenStyle: line colour, width and dash style.
namespace Mapsui.Styles
{
    public enum PenStyle
    {
        Solid,
    }

    public class Pen
    {
        public Pen()
        {
        }

        public Pen(Color color, double width = 1)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; set; } = Color.Black;
        public double Width { get; set; } = 1;
        public PenStyle PenStyle { get; set; } = PenStyle.Solid;
    }
}
