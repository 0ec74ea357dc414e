/*
 * Builds the browse tree of files and folders. FileSystemItem wraps one path with observable
 * display state, size and write time. It keeps child folders and slice entries in
 * FileSystemItemCollection lists, which refuse a second item whose path matches an existing one,
 * ignoring letter case. AddOrGetDir and AddOrGetSliceFile create their list on first use, return
 * the existing entry when the path is already known, and point that entry's parent at the owner.
 * The path constructor reads metadata at once, and RefreshFileSystemMetadata can be called again
 * later to re-read it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace d_Viewer
{
    public class FileSystemItemCollection : ObservableCollection<FileSystemItem>
    {
        public FileSystemItem FindByFullPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            // This is a linear scan, and a path that differs only in letter case counts as a
            // match, so C:\A finds an item stored as c:\a.
            return this.FirstOrDefault(item => FileSystemItem.FullPathEquals(item.FullPath, fullPath));
        }

        public bool ContainsFullPath(string fullPath)
        {
            return FindByFullPath(fullPath) != null;
        }

        /// <summary>
        /// When the path is already present, this returns the stored item rather than the argument,
        /// so callers must keep working with the return value.
        /// </summary>
        public FileSystemItem AddOrGet(FileSystemItem item)
        {
            var existingItem = FindByFullPath(item.FullPath);
            if (existingItem != null)
            {
                return existingItem;
            }

            Add(item);
            return item;
        }

        /// <summary>
        /// Add and Insert both pass through here. An item with a duplicate path is dropped
        /// silently, with no exception and no change notification. Items with a null or empty path
        /// skip the check, so several of them can coexist.
        /// </summary>
        protected override void InsertItem(int index, FileSystemItem item)
        {
            if (!string.IsNullOrEmpty(item.FullPath) && ContainsFullPath(item.FullPath))
            {
                return;
            }

            base.InsertItem(index, item);
        }

        /// <summary>
        /// Replacing a slot with an item whose path belongs to that same slot is allowed. A
        /// replacement whose path already belongs to a different slot is ignored.
        /// </summary>
        protected override void SetItem(int index, FileSystemItem item)
        {
            if (!string.IsNullOrEmpty(item.FullPath))
            {
                var existingItem = FindByFullPath(item.FullPath);
                if (existingItem != null && !ReferenceEquals(existingItem, this[index]))
                {
                    return;
                }
            }

            base.SetItem(index, item);
        }
    }

    public partial class FileSystemItem : ObservableObject
    {
        [ObservableProperty]
        public string _name;

        [ObservableProperty]
        public string _fullPath;

        [ObservableProperty]
        private bool _opened = false;

        [ObservableProperty]
        private BitmapSource _labelImage = null;

        [ObservableProperty]
        public BitmapSource _previewImage = null;

        [ObservableProperty]
        public BitmapSource _macroImage = null;
        
        [ObservableProperty]
        private FileSystemItemCollection _dirs = null;

        [ObservableProperty]
        private FileSystemItemCollection _sliceFiles = null;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isExpanded;

        [ObservableProperty]
        private bool _isAnonymousSlice;

        /// <summary>
        /// These are plain properties that raise no change notification. Refresh sets the metadata
        /// ones, and AddOrGetDir and AddOrGetSliceFile set the parent.
        /// </summary>
        public FileSystemItem ParentFileSystemItem { get; set; } = null;
        public bool IsDirectory { get; set; } = false;
        public long? Length { get; set; } = null;
        public DateTime? LastWriteTime { get; set; } = null;

        public FileSystemItem(string fullPath)
        {
            FullPath = fullPath;
            // Path.GetFileName returns an empty name for a path that ends in a separator, such as
            // a drive root.
            Name = Path.GetFileName(fullPath);
            RefreshFileSystemMetadata();
        }

        /// <summary>
        /// With this constructor, the metadata stays null until FullPath is set and
        /// RefreshFileSystemMetadata is called.
        /// </summary>
        public FileSystemItem()
        {
        }

        public void RefreshFileSystemMetadata()
        {
            // These values are cleared first, so a missing path or a thrown exception leaves null
            // rather than stale values.
            Length = null;
            LastWriteTime = null;

            if (string.IsNullOrWhiteSpace(FullPath))
            {
                return;
            }

            try
            {
                if (File.Exists(FullPath))
                {
                    var fileInfo = new FileInfo(FullPath);
                    IsDirectory = false;
                    Length = fileInfo.Length;
                    LastWriteTime = fileInfo.LastWriteTime;
                    return;
                }

                if (Directory.Exists(FullPath))
                {
                    // A folder that DcmSliceItem.IsDcmSliceItem accepts is treated as a single
                    // slice rather than a directory. Its Length is the sum of its top-level files
                    // only, so top-level files of 10 and 20 bytes give 30. Its time is the newest
                    // of the folder's own time and those files' times. A plain directory keeps
                    // Length null.
                    var isSliceDirectory = DcmSliceItem.IsDcmSliceItem(FullPath);
                    IsDirectory = !isSliceDirectory;
                    LastWriteTime = Directory.GetLastWriteTime(FullPath);

                    if (isSliceDirectory)
                    {
                        long totalLength = 0;
                        DateTime? latestWriteTime = LastWriteTime;

                        foreach (var filePath in Directory.EnumerateFiles(FullPath))
                        {
                            var fileInfo = new FileInfo(filePath);
                            totalLength += fileInfo.Length;
                            if (!latestWriteTime.HasValue || fileInfo.LastWriteTime > latestWriteTime.Value)
                            {
                                latestWriteTime = fileInfo.LastWriteTime;
                            }
                        }

                        Length = totalLength;
                        LastWriteTime = latestWriteTime;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Uses a case-insensitive ordinal comparison. The collections rely on this same test to
        /// detect duplicates.
        /// </summary>
        public static bool FullPathEquals(string left, string right)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(left, right);
        }

        /// <summary>
        /// ParentFileSystemItem is set even when an existing entry is returned, so the entry ends
        /// up pointing at the last owner that added it.
        /// </summary>
        public FileSystemItem AddOrGetDir(FileSystemItem child)
        {
            if (Dirs == null)
            {
                Dirs = new FileSystemItemCollection();
            }

            var item = Dirs.AddOrGet(child);
            item.ParentFileSystemItem = this;
            return item;
        }

        /// <summary>
        /// Behaves like AddOrGetDir, but uses the separate SliceFiles list, so the same path can
        /// appear once in each list.
        /// </summary>
        public FileSystemItem AddOrGetSliceFile(FileSystemItem child)
        {
            if (SliceFiles == null)
            {
                SliceFiles = new FileSystemItemCollection();
            }

            var item = SliceFiles.AddOrGet(child);
            item.ParentFileSystemItem = this;
            return item;
        }
    }
}
