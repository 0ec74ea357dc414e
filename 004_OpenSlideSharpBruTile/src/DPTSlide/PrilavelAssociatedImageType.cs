/*
 * Kinds of associated image, with fixed numeric codes 0 to 3.
 */
namespace OpenSlideSharp.BruTile.DPTSlide
{
    internal enum PrilavelAssociatedImageType
    {
        Thumbnail = 0,
        Macro     = 1,
        Label     = 2,
        FlatField = 3
    }
}
