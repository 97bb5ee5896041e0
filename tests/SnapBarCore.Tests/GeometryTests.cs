namespace SnapBar.Core.Tests;

public class GeometryTests
{
    private static Annotation Shape(EditorTool tool, double width, List<PointD> points) =>
        new() { Tool = tool, Width = width, Points = points };

    [Fact]
    public void StrokesAndShapesHitOnTheirOutlineOrFill()
    {
        var line = Shape(EditorTool.Line, 4, [new(0, 0), new(100, 0)]);
        Assert.True(AnnotationGeometry.HitTest(line, new(50, 6), 4));
        Assert.False(AnnotationGeometry.HitTest(line, new(50, 7), 4));

        var rect = Shape(EditorTool.Rectangle, 2, [new(0, 0), new(100, 50)]);
        Assert.True(AnnotationGeometry.HitTest(rect, new(1, 25), 2));
        Assert.False(AnnotationGeometry.HitTest(rect, new(50, 25), 2));
        rect.Filled = true;
        Assert.True(AnnotationGeometry.HitTest(rect, new(50, 25), 2));

        var ellipse = Shape(EditorTool.Ellipse, 2, [new(0, 0), new(100, 40)]);
        Assert.True(AnnotationGeometry.HitTest(ellipse, new(110, 20), 4));
        Assert.True(AnnotationGeometry.HitTest(ellipse, new(50, 4), 4));
        Assert.False(AnnotationGeometry.HitTest(ellipse, new(50, 6), 4));
        Assert.False(AnnotationGeometry.HitTest(ellipse, new(50, 20), 4));

        var polygon = Shape(EditorTool.Polygon, 2, [new(0, 0), new(100, 0), new(0, 100)]);
        Assert.False(AnnotationGeometry.HitTest(polygon, new(20, 20), 2));
        // The closing edge from (0,100) back to (0,0) counts as outline.
        Assert.True(AnnotationGeometry.HitTest(polygon, new(-2, 50), 2));
        polygon.Filled = true;
        Assert.True(AnnotationGeometry.HitTest(polygon, new(20, 20), 2));
    }

    [Fact]
    public void BadgesAndTextHitInsideTheirBounds()
    {
        var dot = Shape(EditorTool.Dot, 2, [new(10, 10)]);
        var numberStamp = new Annotation { Tool = EditorTool.Stamp, Stamp = StampType.NumberCircle, Width = 2, Points = [new(10, 10)] };
        var iconStamp = new Annotation { Tool = EditorTool.Stamp, Stamp = StampType.CameraDome, Width = 2, Points = [new(10, 10)] };
        Assert.True(AnnotationGeometry.HitTest(dot, new(18, 10), 0));
        Assert.False(AnnotationGeometry.HitTest(dot, new(20, 10), 0));
        Assert.False(AnnotationGeometry.HitTest(numberStamp, new(20, 10), 0));
        // Icon stamps are 1.3 times the dot radius.
        Assert.True(AnnotationGeometry.HitTest(iconStamp, new(20, 10), 0));

        var text = new Annotation { Tool = EditorTool.Text, Text = "abc", FontSize = 10, Points = [new(0, 0)] };
        Assert.True(AnnotationGeometry.HitTest(text, new(17, 11), 0));
        Assert.False(AnnotationGeometry.HitTest(text, new(20, 5), 1));
    }

    [Fact]
    public void RotatedShapesHitInTheirOwnSpace()
    {
        var bar = Shape(EditorTool.Rectangle, 2, [new(0, 0), new(100, 20)]);
        bar.Filled = true;
        bar.Rotation = Math.PI / 2;
        Assert.True(AnnotationGeometry.HitTest(bar, new(50, -30), 0));
        Assert.False(AnnotationGeometry.HitTest(bar, new(90, 10), 0));
    }

    [Fact]
    public void ArrowShaftStopsAtTheHeadsBase()
    {
        var arrow = Shape(EditorTool.Arrow, 2, [new(0, 0), new(100, 0)]);
        arrow.HeadScale = 1;
        Assert.Equal(14, AnnotationGeometry.HeadLength(arrow, 1));

        var shaft = AnnotationGeometry.Path(arrow, 1).Segments;
        Assert.Equal(new SketchPath.MoveTo(new(0, 0)), shaft[0]);
        Assert.Equal(new SketchPath.LineTo(new(89.5, 0)), shaft[1]);

        var head = AnnotationGeometry.ArrowHead(arrow, 1).Segments;
        Assert.Equal(new SketchPath.MoveTo(new(100, 0)), head[0]);
        var left = Assert.IsType<SketchPath.LineTo>(head[1]).Point;
        Assert.Equal(100 - 14 * Math.Cos(Math.PI / 6), left.X, 9);
        Assert.Equal(7, left.Y, 9);
        Assert.IsType<SketchPath.ClosePath>(head[3]);

        // A short last segment caps the inset at 60% of it.
        arrow.Points = [new(0, 0), new(10, 0)];
        Assert.Equal(new SketchPath.LineTo(new(4, 0)), AnnotationGeometry.Path(arrow, 1).Segments[1]);
    }

    [Fact]
    public void NearestSegmentPointFindsAPolygonsClosingEdge()
    {
        var square = Shape(EditorTool.Polygon, 2, [new(0, 0), new(10, 0), new(10, 10), new(0, 10)]);
        var nearest = AnnotationGeometry.NearestSegmentPoint(square, new(-1, 5));
        Assert.Equal((3, new PointD(0, 5), 1.0), nearest);
    }

    [Fact]
    public void LinesArrowsAndPolygonsAreVertexEditable()
    {
        Assert.Equal([EditorTool.Line, EditorTool.Arrow, EditorTool.Polygon],
            Enum.GetValues<EditorTool>().Where(t => t.IsVertexEditable()));
    }

    [Fact]
    public void ResizeKeepsTheFixedEdgeAtTheMinimumSize()
    {
        var rect = new RectD(0, 0, 50, 20);
        Assert.Equal(new RectD(0, 0, 10, 20), ResizeHandle.Right.Resize(rect, new(-45, 0), 10));
        Assert.Equal(new RectD(40, 0, 10, 20), ResizeHandle.Left.Resize(rect, new(45, 0), 10));
        Assert.Equal(new RectD(0, 10, 50, 10), ResizeHandle.Top.Resize(rect, new(0, 30), 10));
    }

    [Fact]
    public void IntersectionAndIntegral()
    {
        var a = new RectD(0, 0, 10, 10);
        Assert.Equal(new RectD(5, 5, 5, 5), a.Intersection(new RectD(5, 5, 10, 10)));
        Assert.Equal(RectD.Zero, a.Intersection(new RectD(10, 0, 5, 5)));
        Assert.Equal(new RectD(1, 0, 4, 3), new RectD(1.2, 0.5, 3, 2).Integral());
    }
}
