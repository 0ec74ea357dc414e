// Stand-in for SharpVectors.Converters.SvgViewbox (SharpVectors, not served): a Viewbox placed from XAML under
// xmlns "http://sharpvectors.codeplex.com/svgc/". d-Viewer only sets its name and size; it renders no SVG.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]
[assembly: XmlnsPrefix("http://sharpvectors.codeplex.com/svgc/", "svgc")]

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
    }
}
