/*
 * Code-behind for a page with a browsed slice list, an opened slice list and a mark list. It
 * forwards user actions to the MainWindowViewModel found in DataContext, and each handler does
 * nothing when DataContext is anything else. Double-clicks and context-menu openings resolve the
 * row under the pointer and write it into SelectedItem or OpenedListSelectedItem. The
 * show-in-folder and rename handlers later read those same selections. Mark buttons open a modal
 * property window and then save marks, or confirm and remove a mark.
 */
using System;
using System.Diagnostics;
using d_Viewer.Editing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace d_Viewer
{
    /// <summary>
    /// SlicesPage.xaml 的交互逻辑
    /// </summary>
    public partial class SlicesPage : UserControl
    {
        public SlicesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects the double-clicked item in the browsed list and opens it. A click that resolves
        /// to no item returns unhandled, and any exception from opening is shown in a message box
        /// over the main window.
        /// </summary>
        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                try
                {
                    FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                    if (item == null)
                    {
                        return;
                    }

                    viewModel.SelectedItem = item;
                    viewModel.OpenSelectedSlice();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow for the opened list, but it sets OpenedListSelectedItem and calls
        /// ReOpenSelectedSlice.
        /// </summary>
        private void OpendSliceListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                try
                {
                    FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                    if (item == null)
                    {
                        return;
                    }

                    viewModel.OpenedListSelectedItem = item;
                    viewModel.ReOpenSelectedSlice();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the sender when it is a ListBoxItem bound to a FileSystemItem. Otherwise it walks
        /// up from the clicked element to the nearest ListBoxItem, so blank list space or a row
        /// bound to something else gives null.
        /// </summary>
        private static FileSystemItem? GetListBoxItem(object sender, object originalSource)
        {
            if (sender is ListBoxItem listBoxItem && listBoxItem.DataContext is FileSystemItem directItem)
            {
                return directItem;
            }

            if (originalSource is DependencyObject source)
            {
                var ancestor = FindAncestor<ListBoxItem>(source);
                return ancestor?.DataContext as FileSystemItem;
            }

            return null;
        }

        /// <summary>
        /// Checks current itself before its visual parents, and returns null when no ancestor of
        /// type T exists.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// 打开属性对话框
        /// </summary>
        private void EditMarkBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (sender is Button button)
                {
                    // The button's DataContext is cast directly, so a non-MarkFeature throws.
                    // ShowDialog blocks until the property window closes. SaveMarks then runs on
                    // the selected page whether or not anything was edited, and is skipped when no
                    // page is selected.
                    MarkFeature item = (MarkFeature)button.DataContext;
                    GeometryPropertyWindow win = new GeometryPropertyWindow(viewModel, item);
                    win.ShowDialog();
                    viewModel?.SelectedPageViewModelItem?.SaveMarks();
                }
            }
        }

        /// <summary>
        /// 移除打开的切片
        /// </summary>
        private void DeleteSliceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (sender is Button button)
                {
                    // Removes the opened slice bound to the clicked row, not the current
                    // OpenedListSelectedItem.
                    viewModel.RemoveOpenedSliceItem((FileSystemItem)button.DataContext);
                }
            }
        }

        /// <summary>
        /// 定位标注对象
        /// </summary>
        private void MarkListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Navigates to the page's SelectedFeature rather than the event's added items, so
                // clearing the selection to null causes no navigation.
                if (viewModel.SelectedPageViewModelItem != null && viewModel.SelectedPageViewModelItem.SelectedFeature != null)
                {
                    viewModel.NavigateTo(viewModel.SelectedPageViewModelItem.SelectedFeature);
                }
            }
        }

        /// <summary>
        /// 打开修改对话框
        /// </summary>
        private void EBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (sender is Button button)
                {
                    // Same sequence as EditMarkBtn_Click: a modal property window, then SaveMarks
                    // on the selected page.
                    MarkFeature item = (MarkFeature)button.DataContext;
                    GeometryPropertyWindow win = new GeometryPropertyWindow(viewModel, item);
                    win.ShowDialog();
                    viewModel?.SelectedPageViewModelItem?.SaveMarks();
                }
            }
        }

        /// <summary>
        /// 移除标注对象
        /// </summary>
        private void DeleteMarkBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (sender is Button button)
                {
                    // Deletion is refused while a feature is being drawn on the selected page,
                    // before any prompt appears.
                    if (viewModel?.SelectedPageViewModelItem?._drawingFeature != null)
                    {
                        return;
                    }
                    MarkFeature item = (MarkFeature)button.DataContext;
                    // The prompt is a resource string followed by the mark's name and a question
                    // mark; only OK, which is also the default, removes the mark.
                    MessageBoxResult res = HandyMessageBox.Show(Application.Current.MainWindow, (string)Application.Current.FindResource("AYSD") + item.Name + "?",
                        (string)Application.Current.FindResource("RT"), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                    if (res == MessageBoxResult.OK)
                    {
                        viewModel.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// 在文件管理器中定位文件
        /// </summary>
        private void ShowInDir(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                try
                {
                    // Explorer receives /select,"path", so it opens the containing folder with the
                    // file highlighted; an empty path does nothing, and a start failure is shown
                    // as a message.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + filePath + "\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    HandyMessageBox.Show(Application.Current.MainWindow, ex.Message);
                }
            }
        }

        private void ShowSliceInDirBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Acts on SelectedItem, which SliceListContextMenuOpening sets to the
                // right-clicked row before the menu shows.
                if (viewModel.SelectedItem != null)
                {
                    string filePath = viewModel.SelectedItem.FullPath;
                    ShowInDir(filePath);
                }
            }
        }

        private void ShowOpenedSliceInDirBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (viewModel.OpenedListSelectedItem != null)
                {
                    string filePath = viewModel.OpenedListSelectedItem.FullPath;
                    ShowInDir(filePath);
                }
            }
        }

        private void ReNameBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (viewModel.SelectedItem != null)
                {
                    // The rename dialog gets both the item and the view model, is owned by the
                    // main window, and blocks until it closes.
                    RenameDialog win = new RenameDialog(viewModel.SelectedItem, viewModel)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    win.ShowDialog();
                }
            }
        }

        private void ReNameOpenedSliceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                if (viewModel.OpenedListSelectedItem != null)
                {
                    RenameDialog win = new RenameDialog(viewModel.OpenedListSelectedItem, viewModel)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    win.ShowDialog();
                }
            }
        }

        private void SliceListContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Runs before the menu opens so its commands act on the row under the pointer;
                // right-clicking blank space keeps the previous selection.
                FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                if (item != null)
                {
                    viewModel.SelectedItem = item;
                }
            }
        }

        private void OpenedSliceListContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Same for the opened list, setting OpenedListSelectedItem.
                FileSystemItem item = GetListBoxItem(sender, e.OriginalSource);
                if (item != null)
                {
                    viewModel.OpenedListSelectedItem = item;
                }
            }
        }
    }
}
