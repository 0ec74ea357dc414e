// Stand-in for Mapsui 2.x Mapsui.Styles.Color: an ARGB colour (0-255 channels); the named colours return fresh instances.
namespace Mapsui.Styles
{
    /// <summary>
    /// Mapsui's Color compares by channel values; this stub keeps reference equality, so
    /// Color.White == Color.White is false here.
    /// </summary>
    public class Color
    {
        internal Color(int red, int green, int blue, int alpha = 255)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public int A { get; }
        public int R { get; }
        public int G { get; }
        public int B { get; }

        public static Color FromArgb(int a, int r, int g, int b) => new Color(r, g, b, a);

        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 128, 0);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Transparent => new Color(255, 255, 255, 0);
    }
}
