/*
 * Immutable pair of one address-bar segment's display text and the absolute path that segment
 * stands for.
 */
namespace d_Viewer
{
    /// <summary>
    /// 地址栏的一段路径。
    /// Name：显示文本。
    /// FullPath：该段对应的绝对路径。
    /// </summary>
    public sealed class BrowseAddressSegment
    {
        public BrowseAddressSegment(string name, string fullPath)
        {
            Name = name;
            FullPath = fullPath;
        }

        public string Name { get; }
        public string FullPath { get; }
    }
}
