/*
 * Contract giving a BruTile tile as bytes or an OpenCV Mat; byLayer defaults to false.
 */
using BruTile;

using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    public interface ITileProvider
    {
        byte[] GetTile(TileInfo tileInfo);
        Mat GetTileMat(TileInfo tileInfo, bool byLayer = false);

    }
}
