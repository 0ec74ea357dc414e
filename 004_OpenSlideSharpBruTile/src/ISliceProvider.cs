/*
 * Contract returning an OpenCV Mat for a SliceInfo, plus a MinUnitsPerPixel value.
 */
using OpenCvSharp;

namespace OpenSlideSharp.BruTile
{
    public interface ISliceProvider
    {
        double MinUnitsPerPixel { get; }
        Mat GetSlice(SliceInfo sliceInfo);

    }
}
