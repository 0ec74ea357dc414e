/*
 * Delays closing or completing a slice open, then runs that work on the WPF dispatcher. Before
 * finishing, completion checks the open version and the slide source; if either check fails, it
 * does nothing or closes the slice.
 */
using NLog;
using OpenSlideSharp.BruTile;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace d_Viewer;

public partial class MapPageViewModel : ColorParamsModel
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan NavigationTrackUpdateInterval = TimeSpan.FromMilliseconds(80);

    #region 切换切片相关方法
    /// <summary>
    /// 延时后在界面线程上关闭正在打开的切片
    /// </summary>
    private async void DelayCloseOpeningSlice(long openSliceVersion, int delayMilliseconds)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the call
        // below goes through the dispatcher.
        await Task.Delay(delayMilliseconds).ConfigureAwait(false);

        await Application.Current.Dispatcher.BeginInvoke(Close);

        void Close()
        {
            CloseOpeningSlice(openSliceVersion);
        }
    }

    /// <summary>
    /// 延时后在界面线程上完成切片的打开
    /// </summary>
    private async void DelayCompleteOpenSlice(FileSystemItem selectedItem, SlideSourceBase source, long openSliceVersion)
    {
        await Task.Delay(100).ConfigureAwait(false);

        await Application.Current.Dispatcher.BeginInvoke(Complete);

        void Complete()
        {
            // A version mismatch marks this request as stale, so it is dropped.
            if (openSliceVersion != _openSliceVersion)
            {
                return;
            }

            if (SlideSource != source)
            {
                CloseOpeningSlice(openSliceVersion);
                return;
            }

            CompleteOpenSlice(selectedItem, source, openSliceVersion);
        }
    }
    #endregion
}
