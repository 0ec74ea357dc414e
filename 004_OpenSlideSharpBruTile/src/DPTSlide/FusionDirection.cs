/*
 * Four edge directions with fixed integer values, Top 0 through Right 3.
 */
namespace OpenSlideSharp.BruTile.DPTSlide
{
    public enum FusionDirection
    {
        Top=0,
        Bottom = 1,
        Left= 2,
        Right = 3
    }
}
