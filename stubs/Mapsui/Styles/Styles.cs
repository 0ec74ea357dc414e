// Stand-in for Mapsui 2.x Mapsui.Styles: IStyle, Style, VectorStyle, SymbolStyle, LabelStyle and Font as d-Viewer sets them.
using Mapsui.Providers;

namespace Mapsui.Styles
{
    public interface IStyle
    {
        double Opacity { get; }
        bool Enabled { get; }
    }

    public class Style : IStyle
    {
        public double Opacity { get; set; } = 1;
        public bool Enabled { get; set; } = true;
    }

    public class VectorStyle : Style
    {
        public Pen Line { get; set; } = new Pen(Color.Black, 1);
        public Pen Outline { get; set; } = new Pen(Color.Black, 1);
        public Brush Fill { get; set; } = new Brush(Color.White);
    }

    public class SymbolStyle : VectorStyle
    {
        /// <summary>Scale of the symbol relative to its default size.</summary>
        public double SymbolScale { get; set; } = 1;
    }

    public class Font
    {
        public string FontFamily { get; set; } = "Arial";
        public double Size { get; set; } = 10;
        public bool Bold { get; set; }
    }

    public class LabelStyle : Style
    {
        public enum HorizontalAlignmentEnum
        {
            Left,
            Center,
        }

        public enum VerticalAlignmentEnum
        {
            Center,
            Bottom,
        }

        /// <summary>
        /// Mapsui's GetLabelText can take the text from a feature field (LabelColumn) or a
        /// LabelMethod; this stub ignores the feature and returns Text.
        /// </summary>
        public string Text { get; set; }
        public Font Font { get; set; } = new Font();
        public Color ForeColor { get; set; } = Color.Black;
        public Brush BackColor { get; set; } = new Brush(Color.White);
        public Color BorderColor { get; set; }
        public double BorderThickness { get; set; }
        public double CornerRounding { get; set; }
        public HorizontalAlignmentEnum HorizontalAlignment { get; set; } = HorizontalAlignmentEnum.Center;
        public VerticalAlignmentEnum VerticalAlignment { get; set; } = VerticalAlignmentEnum.Center;

        /// <summary>The text shown for a feature: this style's fixed text.</summary>
        public string GetLabelText(IFeature feature) => Text;
    }
}
