/*
 * Holds, as plain lists, folder and slice paths to add and FileSystemItem entries to remove,
 * together with a parent item and a child item; it has no logic of its own.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace d_Viewer
{
    internal class DirSubItemsUpdater
    {
        public List<string> dirItemsNeedAdd { get; } = new List<string>();
        public List<FileSystemItem> dirItemsNeedRemove { get; } = new List<FileSystemItem>();
        public List<string> sliceItemsNeedAdd { get; } = new List<string>();
        public List<FileSystemItem> sliceItemsNeedRemove { get; } = new List<FileSystemItem>();
        public FileSystemItem parentItem { get; set; }
        public FileSystemItem childItem { get; set; }
    }
}
