/*
 * Tests counting areas and marks without the WPF map. Areas are drawn through CountingArea's
 * NewCountingArea and Drawing. A CountingAreaManager built without its constructor loads a slide's
 * marks file, counts and measures its areas, and writes undo and redo back to that file.
 */
using d_Viewer;
using Mapsui.Layers;
using Mapsui.Styles;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;
using Point = Mapsui.Geometries.Point;

namespace Viewer.Tests;

// Cell counting. The mouse handlers take WPF event arguments, so the areas are drawn and the
// marks counted through the CountingArea members those handlers call, and saved/loaded by CountingAreaManager.
public class CountingTests
{
    /// <summary>
    /// Every shape starts at (0, 0). Rectangles and ellipses are dragged to (10, 10); a closed
    /// curve gets three more corners and is closed with a copy of its first vertex, giving the 10 x
    /// 10 square.
    /// </summary>
    private static CountingArea Draw(EditMode mode)
    {
        var area = CountingArea.NewCountingArea(mode, new Point(0, 0), null);
        if (area is ClosedCurveCountArea curve)
        {
            curve.Drawing(new Point(10, 0));
            curve.Drawing(new Point(10, 10));
            curve.Drawing(new Point(0, 10));
            curve.LinearRing.Vertices.Add(curve.LinearRing.Vertices[0].Clone());
        }
        else
        {
            area.Drawing(new Point(10, 10));
        }
        return area;
    }

    [Theory]
    [InlineData(EditMode.DrawingRectangle, typeof(RectCountArea), 100.0, 9.0, 9.0)]
    [InlineData(EditMode.DrawingEllipse, typeof(EllipseCountArea), 314.159, 7.0, -7.0)]
    [InlineData(EditMode.DrawingClosedCurve, typeof(ClosedCurveCountArea), 100.0, 9.0, 1.0)]
    public void AreaKindsCountOnlyPointsInside(EditMode mode, Type kind, double area, double insideX, double insideY)
    {
        var countingArea = Draw(mode);

        Assert.IsType(kind, countingArea);
        // Compared to two decimals. 314.159 is π·10², and (7, -7), below the start point, still
        // lies inside the ellipse.
        Assert.Equal(area, countingArea.Area, 2);
        Assert.True(countingArea.Contains(new Point(insideX, insideY)));
        // (11, 5) is beyond x = 10 for every shape. (-9.5, 9.5) is left of the square and 9.5² +
        // 9.5² = 180.5 > 10² from the start point.
        Assert.False(countingArea.Contains(new Point(11, 5)));
        Assert.False(countingArea.Contains(new Point(-9.5, 9.5)));
    }

    [Fact]
    public void OtherEditModesMakeNoCountingArea()
    {
        Assert.Null(CountingArea.NewCountingArea(EditMode.DrawingLine, new Point(0, 0), null));
    }

    // The constructor also takes the WPF MapControl, whose type cannot load here: the manager is made
    // without it and given the two layers and the area list its constructor gives it.
    private static CountingAreaManager NewManager()
    {
        // Skips the constructor, so any member not set here keeps its default value. Only the two
        // layers and the area list that the test uses are filled.
        var manager = (CountingAreaManager)RuntimeHelpers.GetUninitializedObject(typeof(CountingAreaManager));
        var type = typeof(CountingAreaManager);
        type.GetField(nameof(CountingAreaManager.AreaLayer)).SetValue(manager, new WritableLayer());
        type.GetField(nameof(CountingAreaManager.CellMarkLayer)).SetValue(manager, new WritableLayer { Style = new SymbolStyle() });
        // CountingAreas has no setter, so its backing field is set by name.
        type.GetField("<CountingAreas>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(manager, new ObservableCollection<CountingArea>());
        return manager;
    }

    [Fact]
    public void MarksAreSavedAndLoadedPerArea_UndoAndRedoUpdateTheFile()
    {
        var dir = Directory.CreateTempSubdirectory("cells").FullName;
        var slide = Path.Combine(dir, "s.svs");
        // The marks file sits in a marks folder beside the slide and is named after it; the slide
        // file itself is never created.
        var marksFile = Path.GetDirectoryName(slide) + "\\marks\\s.svs.cells.xml";
        Directory.CreateDirectory(Path.GetDirectoryName(marksFile));
        // Each area element holds its outline as WKT text and its marks as Mark children, giving 2
        // marks, 1 mark and none.
        File.WriteAllText(marksFile,
            "<CellMarks>" +
            "<Rect>POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0))<Mark>POINT (1 1)</Mark><Mark>POINT (2 2)</Mark></Rect>" +
            "<Ellipse>POLYGON ((30 0, 20 5, 10 0, 20 -5, 30 0))<Mark>POINT (20 0)</Mark></Ellipse>" +
            "<ClosedCurve>POLYGON ((0 20, 4 20, 4 24, 0 20))</ClosedCurve>" +
            "</CellMarks>");

        var manager = NewManager();
        manager.LoadMarks(slide);
        Assert.Equal(3, manager.TotalMarkCount);
        Assert.Equal(new[] { 2, 1, 0 }, manager.CountingAreas.Select(a => a.CellMarks.Count));
        Assert.Equal(3, manager.CellMarkLayer.GetFeatures().Count());
        // The total is 100 for the 10 x 10 square, plus π·10·5 for the ellipse, plus 8 for the
        // triangle with legs of 4 and 4. The ellipse value comes from its extent of 20 wide by 10
        // high, not from the 100 its four vertices enclose.
        Assert.Equal(100 + Math.PI * 50 + 8, manager.TotalArea, 6);

        manager.CurArea = manager.CountingAreas[0];
        // The first undo removes (2 2) and the second removes (1 1) from the rectangle; redo
        // brings back (1 1), leaving one mark there.
        manager.UndoLastMark();
        manager.UndoLastMark();
        manager.RedoLastMark();
        Assert.Equal(2, manager.TotalMarkCount);

        // A fresh manager reads the file again, so these counts show that undo and redo were
        // written to it.
        var reloaded = NewManager();
        reloaded.LoadMarks(slide);
        Assert.Equal(2, reloaded.TotalMarkCount);
        Assert.Equal(new[] { 1, 1, 0 }, reloaded.CountingAreas.Select(a => a.CellMarks.Count));
        Assert.Equal(new[] { typeof(RectCountArea), typeof(EllipseCountArea), typeof(ClosedCurveCountArea) },
            reloaded.CountingAreas.Select(a => a.GetType()));
        var mark = (Point)reloaded.CountingAreas[0].CellMarks[0].Geometry;
        Assert.Equal((1d, 1d), (mark.X, mark.Y));

        File.Delete(marksFile);
        Directory.Delete(dir, true);
        if (Directory.Exists(dir + "\\marks")) Directory.Delete(dir + "\\marks");
    }
}
