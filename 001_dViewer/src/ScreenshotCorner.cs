/*
 * Lets the user resize a capture rectangle by dragging one of its corner handles. Pressing a
 * handle sets MouseDown and calls BeginScreenshotDrag. Move and release events come from the
 * shared BackCanvas, and the MouseDown flag gates them. On each move the code computes new bounds
 * that keep the opposite edges fixed, at least MinSize wide and tall, and inside 0 and the
 * dialog's CaptureMaxWidth/CaptureMaxHeight. It then runs them through the dialog's fit step and
 * applies them with UpdateRect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace d_Viewer
{
    public class ScreenshotCorner
    {
        /// <summary>
        /// This is the smallest width and height a drag can leave, so the dragged edges never cross
        /// the fixed ones.
        /// </summary>
        private const double MinSize = 10;
        /// <summary>
        /// Every corner instance listens to the same canvas, so only the one whose handle was
        /// pressed has this flag set and reacts.
        /// </summary>
        public bool MouseDown;
        private readonly ScreenshotRect _screenshotRect;
        private readonly ScreenshotCornerType _cornerType;

        public ScreenshotCorner(ScreenshotRect screenshotRect, ScreenshotCornerType cornerType, Ellipse ellipse)
        {
            _screenshotRect = screenshotRect;
            _cornerType = cornerType;
            ellipse.PreviewMouseLeftButtonDown += (_, _) =>
            {
                MouseDown = true;
                _screenshotRect.Dialog.BeginScreenshotDrag();
            };
            // Move and release are read from BackCanvas rather than the ellipse, so the drag is
            // tracked across the canvas and not only over the small handle.
            screenshotRect.BackCanvas.MouseLeftButtonUp += BackCanvas_MouseLeftButtonUp;
            screenshotRect.BackCanvas.MouseMove += BackCanvas_MouseMove;
        }

        private void BackCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (MouseDown)
            {
                // The flag is cleared first, so EndScreenshotDrag runs once per drag.
                MouseDown = false;
                _screenshotRect.Dialog.EndScreenshotDrag();
            }
        }

        private void BackCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!MouseDown) { return; }

            Point curPos = e.GetPosition(_screenshotRect.BackCanvas);
            var rect = _screenshotRect.Rect;
            var left = Canvas.GetLeft(rect);
            var top = Canvas.GetTop(rect);
            var w = rect.Width;
            var h = rect.Height;
            double maxW = _screenshotRect.Dialog.CaptureMaxWidth;
            double maxH = _screenshotRect.Dialog.CaptureMaxHeight;

            double newLeft = left;
            double newTop = top;
            double newW = w;
            double newH = h;

            switch (_cornerType)
            {
                case ScreenshotCornerType.TopLeft:
                {
                    double right = left + w;
                    double bottom = top + h;

                    // For example, with left=100, top=50, w=200, h=100 and the pointer at
                    // (320,40): newLeft is clamped to 290, giving newW=10, and newTop is 40,
                    // giving newH=110.
                    newLeft = Clamp(curPos.X, 0, right - MinSize);
                    newTop = Clamp(curPos.Y, 0, bottom - MinSize);
                    newW = right - newLeft;
                    newH = bottom - newTop;
                    break;
                }
                case ScreenshotCornerType.TopRight:
                {
                    double leftEdge = left;
                    double bottom = top + h;

                    newTop = Clamp(curPos.Y, 0, bottom - MinSize);
                    // The right edge is capped at CaptureMaxWidth, and the top is capped at 0
                    // above and MinSize short of the fixed bottom.
                    double right = Clamp(curPos.X, leftEdge + MinSize, maxW);
                    newLeft = leftEdge;
                    newW = right - leftEdge;
                    newH = bottom - newTop;
                    break;
                }
                case ScreenshotCornerType.BottomRight:
                {
                    double right = Clamp(curPos.X, left + MinSize, maxW);
                    double bottom = Clamp(curPos.Y, top + MinSize, maxH);
                    newLeft = left;
                    newTop = top;
                    newW = right - left;
                    newH = bottom - top;
                    break;
                }
                case ScreenshotCornerType.BottomLeft:
                {
                    double right = left + w;
                    newLeft = Clamp(curPos.X, 0, right - MinSize);
                    newTop = top;
                    newW = right - newLeft;
                    // The bottom edge is capped by CaptureMaxHeight; the top and right edges stay
                    // where they are.
                    newH = Clamp(curPos.Y, top + MinSize, maxH) - top;
                    break;
                }
            }

            // The dialog may adjust the computed bounds using the anchor it gives for this corner,
            // and the possibly adjusted values are then applied.
            _screenshotRect.Dialog.FitRectPreservingAnchor(ref newLeft, ref newTop, ref newW, ref newH,
                PartialScreenshotDialog.GetResizeAnchorForCorner(_cornerType));

            _screenshotRect.UpdateRect(newLeft, newTop, newW, newH);
        }

        /// <summary>
        /// The min test wins when min exceeds max, so Clamp(5, 10, 8) returns 10.
        /// </summary>
        private static double Clamp(double v, double min, double max)
            => v < min ? min : v > max ? max : v;
    }
}
