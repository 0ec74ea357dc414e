/*
 * Draws and edits a rectangular selection on a canvas using four edge lines, eight round handles
 * and a transparent rectangle that holds the selected area. Pressing an edge's wide hit line
 * records the rectangle's edges. Each mouse move then moves that line, and the shared ends of its
 * two neighbours, to the cursor. The rectangle is rebuilt from the moved line, clamped to at least
 * 1 by 1 and handed to the dialog to fit. UpdateRect is the way back: it lays out lines and
 * handles from the rectangle and tells the dialog the area changed. BeginEdgeDrag must run before
 * FinishResizeFromLines, which reads the stored edges.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace d_Viewer;

/// <summary>
/// One edge of the selection: a visible line, with a wider transparent line over it that takes the
/// mouse so the thin edge is easy to grab.
/// </summary>
public class ScreenshotLine
{
	/// <summary>
	/// Serves as the visible stroke and, in FinishResizeFromLines, as the gap between a line and
	/// the rectangle; UpdatePos offsets by the line's StrokeThickness, so the two must stay equal.
	/// </summary>
	public static int LineWidth = 5;

	public static double HitStrokeThickness = 18;

	public Line Line;

	public Line HitLine;

	/// <summary>
	/// True only between a press on this line's hit line and the next left-button release on the
	/// canvas; it gates MouseMove so only the grabbed edge reacts.
	/// </summary>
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
		// Every line subscribes to the canvas-wide up and move events, so all four handlers run on
		// each move; the MouseDown flag keeps the other three idle.
		screenshotRect.BackCanvas.MouseLeftButtonUp += BackCanvas_MouseLeftButtonUp;
		screenshotRect.BackCanvas.MouseMove += BackCanvas_MouseMove;
		_screenshotRect = screenshotRect;
		_lineType = lineType;
	}

	private void Line_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Edges are stored before the flag is set, so the first move already has fixed opposite
		// edges to measure from.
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
			// The top and bottom lines share this corner, so their left ends follow the cursor too
			// and the outline stays closed.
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
		// Turns the moved line back into rectangle bounds, which relays out all four lines, so the
		// coordinates set above are provisional.
		_screenshotRect.FinishResizeFromLines(_lineType);
	}

	/// <summary>
	/// Places the line just outside the rectangle, one stroke away on each side, so the outline
	/// doesn't cover the selected pixels. For a rectangle at left 100, top 50, 200 by 100 with
	/// stroke 5, Left runs from (95,45) to (95,155) and Top from (95,45) to (305,45).
	/// </summary>
	internal void UpdatePos(Rectangle rect)
	{
		double left = Canvas.GetLeft(rect) - Line.StrokeThickness;
		double top = Canvas.GetTop(rect) - Line.StrokeThickness;
		double height = rect.Height + 2.0 * Line.StrokeThickness;
		double width = rect.Width + 2.0 * Line.StrokeThickness;
		double x1;
		double y1;
		double x2;
		double y2;
		if (_lineType == ScreenshotLineType.Left)
		{
			x1 = left;
			y1 = top;
			x2 = left;
			y2 = top + height;
		}
		else if (_lineType == ScreenshotLineType.Top)
		{
			x1 = left;
			y1 = top;
			x2 = left + width;
			y2 = top;
		}
		else if (_lineType == ScreenshotLineType.Right)
		{
			x1 = left + width;
			y1 = top;
			x2 = left + width;
			y2 = top + height;
		}
		else
		{
			x1 = left;
			y1 = top + height;
			x2 = left + width;
			y2 = top + height;
		}
		Line.X1 = x1;
		Line.X2 = x2;
		Line.Y1 = y1;
		Line.Y2 = y2;
		HitLine.X1 = x1;
		HitLine.X2 = x2;
		HitLine.Y1 = y1;
		HitLine.Y2 = y2;
	}
}
/// <summary>
/// Owns the selection rectangle, its outline and handles; the dialog supplies the canvas and is
/// told through ScreenshotArea each time the rectangle is laid out.
/// </summary>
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

	/// <summary>
	/// Rectangle edges in canvas units, captured when an edge drag starts; the edges not being
	/// dragged are rebuilt from these, not from the live rectangle.
	/// </summary>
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
		// Rectangle lowest, lines above and handles on top, so where they overlap a handle wins
		// the hit test over a line, and a line over the rectangle.
		Panel.SetZIndex(Rect, 0);
		foreach (ScreenshotLine line in Lines)
		{
			Panel.SetZIndex(line.Line, 1);
			Panel.SetZIndex(line.HitLine, 1);
		}
		Ellipse[] handles = new Ellipse[8] { TopLeftPoint, TopRightPoint, BottomRightPoint, BottomLeftPoint, LeftPoint, TopPoint, RightPoint, BottomPoint };
		for (int i = 0; i < handles.Length; i++)
		{
			Panel.SetZIndex(handles[i], 2);
		}
	}

	internal void BeginEdgeDrag()
	{
		_edgeFreezeL = Canvas.GetLeft(Rect);
		_edgeFreezeT = Canvas.GetTop(Rect);
		_edgeFreezeR = _edgeFreezeL + Rect.Width;
		_edgeFreezeB = _edgeFreezeT + Rect.Height;
	}

	/// <summary>
	/// True while any edge or corner drag is in progress.
	/// </summary>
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
		ScreenshotLine[] lines = Lines.ToArray();
		for (int i = 0; i < lines.Length; i++)
		{
			lines[i].UpdatePos(Rect);
		}
		UpdatePointsPos();
		// Runs after every layout change, including each mouse move of a drag.
		Dialog.ScreenshotArea();
	}

	/// <summary>
	/// Centres each handle on a line end or midpoint. All offsets use TopLeftPoint's half size, 9
	/// units, for the 16-unit side handles as well.
	/// </summary>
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

	/// <summary>
	/// Rebuilds bounds from the dragged line and the edges frozen by BeginEdgeDrag. Dragging Right
	/// with frozen left 100 and the top line's far end at 310 gives width 310 - 5 - 100 = 205.
	/// Dragging Left to a line at 90 gives left 95 and width equal to frozen right minus 95.
	/// </summary>
	internal void FinishResizeFromLines(ScreenshotLineType lineType)
	{
		double lineWidth = ScreenshotLine.LineWidth;
		double left;
		double top;
		double width;
		double height;
		switch (lineType)
		{
		case ScreenshotLineType.Right:
		{
			left = _edgeFreezeL;
			top = _edgeFreezeT;
			// The move handler set TopLine's X2 to the same x as the right line, so either can be
			// read here.
			width = Math.Max(TopLine.Line.X1, TopLine.Line.X2) - lineWidth - _edgeFreezeL;
			height = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		case ScreenshotLineType.Left:
		{
			double newLeft = Math.Min(LeftLine.Line.X1, LeftLine.Line.X2) + lineWidth;
			left = newLeft;
			top = _edgeFreezeT;
			width = _edgeFreezeR - newLeft;
			height = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		case ScreenshotLineType.Top:
		{
			double newTop = Math.Min(TopLine.Line.Y1, TopLine.Line.Y2) + lineWidth;
			left = _edgeFreezeL;
			width = _edgeFreezeR - _edgeFreezeL;
			height = _edgeFreezeB - newTop;
			top = newTop;
			break;
		}
		case ScreenshotLineType.Bottom:
		{
			double bottom = Math.Max(BottomLine.Line.Y1, BottomLine.Line.Y2);
			left = _edgeFreezeL;
			top = _edgeFreezeT;
			width = _edgeFreezeR - _edgeFreezeL;
			height = bottom - lineWidth - _edgeFreezeT;
			break;
		}
		default:
			left = _edgeFreezeL;
			top = _edgeFreezeT;
			width = _edgeFreezeR - _edgeFreezeL;
			height = _edgeFreezeB - _edgeFreezeT;
			break;
		}
		// Dragging past the opposite edge gives zero or negative size; it is clamped to 1 before
		// the dialog sees it.
		if (width < 1.0)
		{
			width = 1.0;
		}
		if (height < 1.0)
		{
			height = 1.0;
		}
		ScreenshotResizeAnchorCorner resizeAnchorForLine = PartialScreenshotDialog.GetResizeAnchorForLine(lineType);
		// The dialog may change all four values by reference before they are applied.
		Dialog.FitRectPreservingAnchor(ref left, ref top, ref width, ref height, resizeAnchorForLine, lineType);
		UpdateRect(left, top, width, height);
	}
}
