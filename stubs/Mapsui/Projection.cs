// Stand-in for Mapsui 2.x Mapsui.Projection: the transformation a Map holds. d-Viewer's world is the slide's own
// coordinate system, so no transformation is ever applied; these only carry the value the code sets.
namespace Mapsui.Projection
{
    public interface ITransformation
    {
    }

    public class MinimalTransformation : ITransformation
    {
    }
}
