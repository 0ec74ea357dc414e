using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace d_Viewer;

public class ScreenshotLine
{
	public static int LineWidth = 5;

	public static double HitStrokeThickness = 18;

	public Line Line;

	public Line HitLine;

	public bool MouseDown;

	private ScreenshotRect _screenshotRect;

	private ScreenshotLineType _lineType;

	public ScreenshotLine(ScreenshotRect screenshotRect, ScreenshotLineType lineType)
	{
		Line = new Line
		{
			Stroke = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 0, 170, 231)),
			StrokeThickness = LineWidth
		};
		HitLine = new Line
		{
			Stroke = Brushes.Transparent,
			StrokeThickness = HitStrokeThickness,
			IsHitTestVisible = true,
			Cursor = ((lineType == ScreenshotLineType.Left || lineType == ScreenshotLineType.Right) ? Cursors.SizeWE : Cursors.SizeNS)
		};
		screenshotRect.BackCanvas.Children.Add(Line);
		screenshotRect.BackCanvas.Children.Add(HitLine);
		HitLine.PreviewMouseLeftButtonDown += Line_PreviewMouseLeftButtonDown;
		screenshotRect.BackCanvas.MouseLeftButtonUp += BackCanvas_MouseLeftButtonUp;
		screenshotRect.BackCanvas.MouseMove += BackCanvas_MouseMove;
		_screenshotRect = screenshotRect;
		_lineType = lineType;
	}

	private void Line_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		_screenshotRect.BeginEdgeDrag();
		MouseDown = true;
		_screenshotRect.Dialog.BeginScreenshotDrag();
	}

	private void BackCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (MouseDown)
		{
			MouseDown = false;
			_screenshotRect.Dialog.EndScreenshotDrag();
		}
	}

	private void BackCanvas_MouseMove(object sender, MouseEventArgs e)
	{
		if (!MouseDown)
		{
			return;
		}
		Point position = e.GetPosition(_screenshotRect.BackCanvas);
		if (_lineType == ScreenshotLineType.Left)
		{
			Line.X1 = position.X;
			Line.X2 = position.X;
			HitLine.X1 = position.X;
			HitLine.X2 = position.X;
			_screenshotRect.TopLine.Line.X1 = position.X;
			_screenshotRect.BottomLine.Line.X1 = position.X;
			_screenshotRect.TopLine.HitLine.X1 = position.X;
			_screenshotRect.BottomLine.HitLine.X1 = position.X;
		}
		else if (_lineType == ScreenshotLineType.Top)
		{
			Line.Y1 = position.Y;
			Line.Y2 = position.Y;
			HitLine.Y1 = position.Y;
			HitLine.Y2 = position.Y;
			_screenshotRect.LeftLine.Line.Y1 = position.Y;
			_screenshotRect.RightLine.Line.Y1 = position.Y;
			_screenshotRect.LeftLine.HitLine.Y1 = position.Y;
			_screenshotRect.RightLine.HitLine.Y1 = position.Y;
		}
		else if (_lineType == ScreenshotLineType.Right)
		{
			Line.X1 = position.X;
			Line.X2 = position.X;
			HitLine.X1 = position.X;
			HitLine.X2 = position.X;
			_screenshotRect.TopLine.Line.X2 = position.X;
			_screenshotRect.BottomLine.Line.X2 = position.X;
			_screenshotRect.TopLine.HitLine.X2 = position.X;
			_screenshotRect.BottomLine.HitLine.X2 = position.X;
		}
		else
		{
			Line.Y1 = position.Y;
			Line.Y2 = position.Y;
			HitLine.Y1 = position.Y;
			HitLine.Y2 = position.Y;
			_screenshotRect.LeftLine.Line.Y2 = position.Y;
			_screenshotRect.RightLine.Line.Y2 = position.Y;
			_screenshotRect.LeftLine.HitLine.Y2 = position.Y;
			_screenshotRect.RightLine.HitLine.Y2 = position.Y;
		}
		_screenshotRect.FinishResizeFromLines(_lineType);
	}

	internal void UpdatePos(Rectangle rect)
	{
		double num = Canvas.GetLeft(rect) - Line.StrokeThickness;
		double num2 = Canvas.GetTop(rect) - Line.StrokeThickness;
		double height = rect.Height + 2.0 * Line.StrokeThickness;
		double width = rect.Width + 2.0 * Line.StrokeThickness;
		double num5;
		double num6;
		double num3;
		double num4;
		if (_lineType == ScreenshotLineType.Left)
		{
			num5 = num;
			num6 = num2;
			num3 = num;
			num4 = num2 + height;
		}
		else if (_lineType == ScreenshotLineType.Top)
		{
			num5 = num;
			num6 = num2;
			num3 = num + width;
			num4 = num2;
		}
		else if (_lineType == ScreenshotLineType.Right)
		{
			num5 = num + width;
			num6 = num2;
			num3 = num + width;
			num4 = num2 + height;
		}
		else
		{
			num5 = num;
			num6 = num2 + height;
			num3 = num + width;
			num4 = num2 + height;
		}
		Line.X1 = num5;
		Line.X2 = num3;
		Line.Y1 = num6;
		Line.Y2 = num4;
		HitLine.X1 = num5;
		HitLine.X2 = num3;
		HitLine.Y1 = num6;
		HitLine.Y2 = num4;
	}
}
public class ScreenshotRect
{
	public ScreenshotLine LeftLine;

	public ScreenshotLine TopLine;

	public ScreenshotLine RightLine;

	public ScreenshotLine BottomLine;

	public List<ScreenshotLine> Lines;

	public Ellipse TopLeftPoint;

	public Ellipse TopRightPoint;

	public Ellipse BottomRightPoint;

	public Ellipse BottomLeftPoint;

	public Ellipse LeftPoint;

	public Ellipse TopPoint;

	public Ellipse RightPoint;

	public Ellipse BottomPoint;

	public List<ScreenshotCorner> Corners;

	public Rectangle Rect;

	public Canvas BackCanvas;

	public PartialScreenshotDialog Dialog;

	private double _edgeFreezeL;

	private double _edgeFreezeT;

	private double _edgeFreezeR;

	private double _edgeFreezeB;

	public ScreenshotRect(PartialScreenshotDialog dialog)
	{
		BackCanvas = dialog.BackCanvas;
		Dialog = dialog;
		LeftLine = CreateLine(this, ScreenshotLineType.Left);
		TopLine = CreateLine(this, ScreenshotLineType.Top);
		RightLine = CreateLine(this, ScreenshotLineType.Right);
		BottomLine = CreateLine(this, ScreenshotLineType.Bottom);
		Lines = new List<ScreenshotLine> { LeftLine, TopLine, RightLine, BottomLine };
		TopLeftPoint = CreateHandle(BackCanvas, Cursors.SizeNWSE, 18.0);
		TopRightPoint = CreateHandle(BackCanvas, Cursors.SizeNESW, 18.0);
		BottomRightPoint = CreateHandle(BackCanvas, Cursors.SizeNWSE, 18.0);
		BottomLeftPoint = CreateHandle(BackCanvas, Cursors.SizeNESW, 18.0);
		LeftPoint = CreateHandle(BackCanvas, Cursors.SizeWE, 16.0);
		TopPoint = CreateHandle(BackCanvas, Cursors.SizeNS, 16.0);
		RightPoint = CreateHandle(BackCanvas, Cursors.SizeWE, 16.0);
		BottomPoint = CreateHandle(BackCanvas, Cursors.SizeNS, 16.0);
		Corners = new List<ScreenshotCorner>
		{
			new ScreenshotCorner(this, ScreenshotCornerType.TopLeft, TopLeftPoint),
			new ScreenshotCorner(this, ScreenshotCornerType.TopRight, TopRightPoint),
			new ScreenshotCorner(this, ScreenshotCornerType.BottomRight, BottomRightPoint),
			new ScreenshotCorner(this, ScreenshotCornerType.BottomLeft, BottomLeftPoint)
		};
		Rect = new Rectangle
		{
			Fill = Brushes.Transparent
		};
		BackCanvas.Children.Add(Rect);
		Panel.SetZIndex(Rect, 0);
		ScreenshotLine[] array = Lines.ToArray();
		foreach (ScreenshotLine line in array)
		{
			Panel.SetZIndex(line.Line, 1);
			Panel.SetZIndex(line.HitLine, 1);
		}
		Ellipse[] array2 = new Ellipse[8] { TopLeftPoint, TopRightPoint, BottomRightPoint, BottomLeftPoint, LeftPoint, TopPoint, RightPoint, BottomPoint };
		for (int i = 0; i < array2.Length; i++)
		{
			Panel.SetZIndex(array2[i], 2);
		}
	}

	internal void BeginEdgeDrag()
	{
		_edgeFreezeL = Canvas.GetLeft(Rect);
		_edgeFreezeT = Canvas.GetTop(Rect);
		_edgeFreezeR = _edgeFreezeL + Rect.Width;
		_edgeFreezeB = _edgeFreezeT + Rect.Height;
	}

	public bool LineMouseDown()
	{
		foreach (ScreenshotLine line in Lines)
		{
			if (line.MouseDown)
			{
				return true;
			}
		}
		foreach (ScreenshotCorner corner in Corners)
		{
			if (corner.MouseDown)
			{
				return true;
			}
		}
		return false;
	}

	private static ScreenshotLine CreateLine(ScreenshotRect screenshotRect, ScreenshotLineType lineType)
	{
		return new ScreenshotLine(screenshotRect, lineType);
	}

	private static Ellipse CreateHandle(Canvas canvas, Cursor cursor, double size)
	{
		Ellipse ellipse = new Ellipse
		{
			Fill = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 0, 170, 231)),
			Stroke = Brushes.Transparent,
			StrokeThickness = 12.0,
			Width = size,
			Height = size,
			Cursor = cursor,
			IsHitTestVisible = true
		};
		canvas.Children.Add(ellipse);
		return ellipse;
	}

	internal void UpdateRect(double left, double top, double width, double height)
	{
		Rect.Width = width;
		Rect.Height = height;
		Canvas.SetLeft(Rect, left);
		Canvas.SetTop(Rect, top);
		UpdateLines();
	}

	internal void UpdateRect(double left, double top)
	{
		Canvas.SetLeft(Rect, left);
		Canvas.SetTop(Rect, top);
		UpdateLines();
	}

	private void UpdateLines()
	{
		ScreenshotLine[] array = Lines.ToArray();
		for (int i = 0; i < array.Length; i++)
		{
			array[i].UpdatePos(Rect);
		}
		UpdatePointsPos();
		Dialog.ScreenshotArea();
	}

	public void UpdatePointsPos()
	{
		Canvas.SetLeft(TopLeftPoint, LeftLine.Line.X1 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(TopLeftPoint, LeftLine.Line.Y1 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(TopPoint, TopLine.Line.X1 + (TopLine.Line.X2 - TopLine.Line.X1) / 2.0 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(TopPoint, TopLine.Line.Y1 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(TopRightPoint, TopLine.Line.X2 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(TopRightPoint, TopLine.Line.Y2 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(RightPoint, TopLine.Line.X2 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(RightPoint, RightLine.Line.Y1 + (RightLine.Line.Y2 - RightLine.Line.Y1) / 2.0 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(BottomRightPoint, RightLine.Line.X2 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(BottomRightPoint, RightLine.Line.Y2 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(BottomPoint, BottomLine.Line.X1 + (BottomLine.Line.X2 - BottomLine.Line.X1) / 2.0 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(BottomPoint, BottomLine.Line.Y2 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(BottomLeftPoint, BottomLine.Line.X1 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(BottomLeftPoint, BottomLine.Line.Y2 - TopLeftPoint.Height / 2.0);
		Canvas.SetLeft(LeftPoint, LeftLine.Line.X1 - TopLeftPoint.Width / 2.0);
		Canvas.SetTop(LeftPoint, LeftLine.Line.Y1 + (LeftLine.Line.Y2 - LeftLine.Line.Y1) / 2.0 - TopLeftPoint.Height / 2.0);
	}

	internal void FinishResizeFromLines(ScreenshotLineType lineType)
	{
		double num = ScreenshotLine.LineWidth;
		double num5;
		double num6;
		double num3;
		double num4;
		switch (lineType)
		{
		case ScreenshotLineType.Right:
		{
			num5 = _edgeFreezeL;
			num6 = _edgeFreezeT;
			num3 = Math.Max(TopLine.Line.X1, TopLine.Line.X2) - num - _edgeFreezeL;
			num4 = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		case ScreenshotLineType.Left:
		{
			double num10 = Math.Min(LeftLine.Line.X1, LeftLine.Line.X2) + num;
			num5 = num10;
			num6 = _edgeFreezeT;
			num3 = _edgeFreezeR - num10;
			num4 = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		case ScreenshotLineType.Top:
		{
			double num9 = Math.Min(TopLine.Line.Y1, TopLine.Line.Y2) + num;
			num5 = _edgeFreezeL;
			num3 = _edgeFreezeR - _edgeFreezeL;
			num4 = _edgeFreezeB - num9;
			num6 = num9;
			break;
		}
		case ScreenshotLineType.Bottom:
		{
			double num8 = Math.Max(BottomLine.Line.Y1, BottomLine.Line.Y2);
			num5 = _edgeFreezeL;
			num6 = _edgeFreezeT;
			num3 = _edgeFreezeR - _edgeFreezeL;
			num4 = num8 - num - _edgeFreezeT;
			break;
		}
		default:
			num5 = _edgeFreezeL;
			num6 = _edgeFreezeT;
			num3 = _edgeFreezeR - _edgeFreezeL;
			num4 = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		if (num3 < 1.0)
		{
			num3 = 1.0;
		}
		if (num4 < 1.0)
		{
			num4 = 1.0;
		}
		ScreenshotResizeAnchorCorner resizeAnchorForLine = PartialScreenshotDialog.GetResizeAnchorForLine(lineType);
		Dialog.FitRectPreservingAnchor(ref num5, ref num6, ref num3, ref num4, resizeAnchorForLine, lineType);
		UpdateRect(num5, num6, num3, num4);
	}
}
