/*
 * Sorts strings and browse items by name in the Windows shell's natural order, where digit runs
 * compare as numbers, so slice2 comes before slice10. The item comparer can negate the result to
 * sort in descending order.
 */
using System.Collections.Generic;

namespace d_Viewer
{
    /// <summary>
    /// 自然顺序字符串比较器
    /// </summary>
    public class NaturalStringComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return ShlwapiNativeMethods.StrCmpLogicalW(x, y);
        }
    }

    /// <summary>
    /// 按文件名自然顺序比较 FileSystemItem
    /// </summary>
    public class FileSystemItemNameComparer : IComparer<FileSystemItem>
    {
        private readonly bool _ascending; // true=升序，false=降序

        public FileSystemItemNameComparer(bool ascending)
        {
            _ascending = ascending;
        }

        public int Compare(FileSystemItem x, FileSystemItem y)
        {
            // A null on either side counts as equal to the other item.
            if (x == null || y == null) return 0;

            int result = ShlwapiNativeMethods.StrCmpLogicalW(x.Name, y.Name);
            return _ascending ? result : -result;
        }
    }
}
