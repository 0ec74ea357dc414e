/*
 * Runs a background loop that turns the latest map point into a 1024x1024 magnifier image, read at
 * level 0 of the current slide, and hands it to the view model on the UI thread. SetPoint stores a
 * point and wakes the loop. Points that arrive faster than regions can be read overwrite one
 * another, so only the newest pending point is rendered. Start launches the loop and Stop cancels
 * it, wakes it and clears the magnifier image. The view model is held weakly, so the loop does not
 * keep it alive and skips work once it is gone.
 */
using Mapsui.Geometries;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using OpenSlideSharp.BruTile;
using OpenSlideSharp.BruTile.CSPSlide;
using OpenSlideSharp.BruTile.DPTSlide;
using OpenSlideSharp.BruTile.DICOMSlide;
using OpenSlideSharp.BruTile.QptiffSlide;

using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = Mapsui.Geometries.Point;

namespace d_Viewer
{
    public class MagCaptureThread
    {
        /// <summary>
        /// Guards _point and serves as the monitor the loop waits on.
        /// </summary>
        private readonly object _lock = new object();
        private          CancellationTokenSource _processLoopCancellationTokenSource;

        /// <summary>
        /// Holds the pending point, or null when there is none. Run takes it and resets it to null.
        /// </summary>
        private Point _point;

        private readonly System.WeakReference<MapPageViewModel> _mapPageViewModel;

        public MagCaptureThread(MapPageViewModel mapPageViewModel)
        {
            _mapPageViewModel = new System.WeakReference<MapPageViewModel>(mapPageViewModel);
        }

        public void Start()
        {
            // Calling Start while a loop runs does nothing. Stop sets the field to null, so the
            // next Start creates a new source and a new loop.
            if (_processLoopCancellationTokenSource == null || _processLoopCancellationTokenSource.IsCancellationRequested)
            {
                _processLoopCancellationTokenSource = new CancellationTokenSource();

                Task.Run(() => { Run(_processLoopCancellationTokenSource); });
            }
        }

        public void SetPoint(Point p)
        {
            lock (_lock)
            {
                _point = p;
                // Wakes the loop if it is blocked in Monitor.Wait. A point that has not yet been
                // consumed is simply replaced.
                Monitor.PulseAll(_lock);
            }
        }

        public void Stop()
        {
            if (_processLoopCancellationTokenSource != null)
            {
                // The source is cancelled before the pulse, so the woken loop sees the request and
                // returns. Run received the source as an argument, so setting the field to null
                // does not affect the running loop.
                _processLoopCancellationTokenSource.Cancel();
                _processLoopCancellationTokenSource = null;
                lock (_lock)
                {
                    Monitor.PulseAll(_lock);
                }
            }

            // The magnifier image is cleared only while a slide is loaded.
            if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out MapPageViewModel mapPageViewModel))
            {
                if (mapPageViewModel.SlideSource != null)
                {
                    mapPageViewModel.MagnifierImage = null;
                }
            }
        }

        private void Run(CancellationTokenSource cancellationTokenSource)
        {
            while (cancellationTokenSource != null && !cancellationTokenSource.Token.IsCancellationRequested)
            {
                Point p;
                lock (_lock)
                {
                    // The while loop re-checks after each wake, because Stop's pulse also wakes it
                    // with no point. Cancellation is checked before every wait.
                    while (_point == null)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }
                        Monitor.Wait(_lock);
                    }
                    // The point is taken and cleared inside the lock, so a later SetPoint is not
                    // lost and no point is rendered twice.
                    p      = _point;
                    _point = null;
                }

                if (_mapPageViewModel != null && _mapPageViewModel.TryGetTarget(out var model))
                {
                    var slide = model.SlideSource;
                    if (slide != null)
                    {
                        // Divides map units by units per level-0 pixel and negates Y. Then 512
                        // (integer 1024/2) is taken off each axis so the point lands at the
                        // window's centre. For example, p=(5120,-3072) at 1 unit per pixel gives a
                        // top-left corner of (4608, 2560).
                        double mx = p.X / slide.MinUnitsPerPixel;
                        double my = -p.Y / slide.MinUnitsPerPixel;

                        int imageWidth  = 1024;
                        int imageHeight = 1024;
                        mx -= imageWidth / 2;
                        my -= imageHeight / 2;

                        ImageSource magnifierImage = null;

                        // Each slide type has its own ReadRegion. This branch receives raw bytes,
                        // four per pixel, and wraps them in a Mat.
                        if (slide is OpenSlideBase openSlideBaseSlide)
                        {
                            byte[] imageBinary = openSlideBaseSlide.ReadRegion(0, (long)(mx), (long)(my), imageWidth, imageHeight);
                            if (imageBinary == null)
                            {
                                // When there is no data for this point, no image is produced and
                                // the loop goes back to wait for the next point.
                                continue;
                            }

                            // Mat.FromPixelData takes rows then columns, which are equal here. The
                            // BGRA data is converted in place to 3-channel BGR before processing
                            // and encoding.
                            Mat regionImage = Mat.FromPixelData(imageWidth, imageHeight, MatType.CV_8UC4, imageBinary);
                            Cv2.CvtColor(regionImage, regionImage, ColorConversionCodes.BGRA2BGR);

                            // ProcessImage takes the Mat by ref and may put a different one in its
                            // place. The Mat that is encoded and disposed is whatever it leaves.
                            if (slide.NeedProcessImage())
                            {
                                slide.ProcessImage(ref regionImage, 0);
                            }

                            magnifierImage = ToMagnifierImage(regionImage);
                            regionImage.Dispose();
                        }
                        else if (slide is DPTSlideBase dptSlide)
                        {
                            try
                            {
                                // The DPT, CSP and DICOM readers take int coordinates, and their
                                // out values are discarded. In these guarded branches, any
                                // exception leaves magnifierImage null, so nothing is shown for
                                // that point.
                                var originalImage = dptSlide.ReadRegion((int)(mx), (int)(my), imageWidth, imageHeight, 0, out _, out _);

                                if (slide.NeedProcessImage())
                                {
                                    slide.ProcessImage(ref originalImage, 0);
                                }
                                magnifierImage = ToMagnifierImage(originalImage);
                                originalImage.Dispose();
                            }
                            catch
                            {
                                // ignored, no image to update
                            }
                        }
                        else if (slide is OpenSlideSharp.BruTile.QptiffSlide.QptiffSlideBase qptiffSlide)
                        {
                            try
                            {
                                var region = qptiffSlide.ReadRegion((int)mx, (int)my, imageWidth, imageHeight);

                                // A null or empty region produces no image, but a non-null one is
                                // still disposed.
                                if (region != null && !region.Empty())
                                {
                                    if (slide.NeedProcessImage())
                                    {
                                        slide.ProcessImage(ref region, 0);
                                    }

                                    magnifierImage = ToMagnifierImage(region);
                                }

                                region?.Dispose();
                            }
                            catch
                            {
                                // ignored, no image to update
                            }
                        }
                        else if (slide is CSPSlideBase cspSlide)
                        {
                            try
                            {
                                var roi = cspSlide.ReadRegion((int)mx, (int)my, imageWidth, imageHeight, 0, out _, out _);
                                if (roi != null && !roi.Empty())
                                {
                                    if (slide.NeedProcessImage())
                                    {
                                        slide.ProcessImage(ref roi, 0);
                                    }

                                    magnifierImage = ToMagnifierImage(roi);
                                }

                                roi?.Dispose();
                            }
                            catch
                            {
                                // ignored, no image to update
                            }
                        }
                        else if (slide is DICOMSlideBase dicomSlide)
                        {
                            try
                            {
                                var region = dicomSlide.ReadRegion((int)mx, (int)my, imageWidth, imageHeight, 0, out _, out _);

                                if (region != null && !region.Empty())
                                {
                                    if (slide.NeedProcessImage())
                                    {
                                        slide.ProcessImage(ref region, 0);
                                    }

                                    magnifierImage = ToMagnifierImage(region);
                                }

                                region?.Dispose();
                            }
                            catch
                            {
                                // ignored, no image to update
                            }
                        }

                        if (magnifierImage != null)
                        {
                            magnifierImage.Freeze(); // 工作线程生成的图像须冻结后才能交给界面线程
                            // Invoke blocks the loop until the UI thread has assigned the image,
                            // so reads cannot pile up behind the dispatcher.
                            Application.Current.Dispatcher.Invoke(() => { model.MagnifierImage = (BitmapSource)magnifierImage; });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 区域图像经 JPEG 编码后转为放大镜图像
        /// </summary>
        private static ImageSource ToMagnifierImage(Mat image)
        {
            // The region is encoded as JPEG, which is lossy, and the bytes are decoded through
            // System.Drawing into a WPF BitmapSource.
            using var memory = new MemoryStream(image.ImEncode(".jpg"));
            using var bitmap = new System.Drawing.Bitmap(memory);
            return BitmapSourceConverter.ToBitmapSource(bitmap);
        }
    }
}
