// Stand-in for Mapsui 2.x fetch strategies (Mapsui.Fetcher.IDataFetchStrategy, Mapsui.Rendering.IRenderFetchStrategy):
// d-Viewer only passes them through to TileLayer (null = default).
namespace Mapsui.Fetcher
{
    public interface IDataFetchStrategy
    {
    }
}

namespace Mapsui.Rendering
{
    public interface IRenderFetchStrategy
    {
    }
}
