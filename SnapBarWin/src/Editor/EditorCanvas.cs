/*
 * Draws the screenshot and its annotations, and turns left-button mouse gestures into edits on the
 * shared EditorModel. Pointer positions are converted to clamped image coordinates through
 * ContentOrigin and Scale. OnRender draws inside a translate to that origin, so annotation
 * geometry only needs scaling. A press either chooses a drag mode (select tool) or starts a draft
 * (drawing tools). Each move rebuilds the dragged annotation from its saved original or extends
 * the draft. Release commits, crops or merges vertices, clears the per-gesture fields and raises
 * InteractionEnded; double-click inserts vertices, turns rectangles into polygons or reopens text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SnapBar.Core;

namespace SnapBar.Win.Editor;

public sealed class EditorCanvas : FrameworkElement {
    /// <summary>
    /// Margin in element units kept around the image, both in the measured size and as the smallest
    /// allowed content origin.
    /// </summary>
    public const double Padding = 20;

    /// <summary>
    /// Zoom requested by the host. Scale divides it by the device scale, so at 150% DPI a Zoom of 1
    /// gives Scale 0.667 and one image pixel lands on one device pixel.
    /// </summary>
    public double Zoom { get; set; } = 1;
    /// <summary>
    /// Lower bound for the measured size, so the element still fills the visible area when the
    /// scaled image is smaller.
    /// </summary>
    public Size Viewport { get; set; } = new(800, 600);

    private readonly EditorModel _model;

    /// <summary>
    /// Shared drawing resources built once for every instance; the static constructor and the
    /// factories freeze them so renders can reuse them unchanged.
    /// </summary>
    private static readonly Brush BackdropBrush = CreateBackdrop();
    private static readonly Brush CheckerBrush = CreateChecker();
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));
    private static readonly Pen AccentPen = new(AccentBrush, 1);
    private static readonly Pen AccentDashPen = new(AccentBrush, 1) { DashStyle = new DashStyle(new[] { 4d, 3 }, 0) };
    private static readonly Pen AccentDashPen15 = new(AccentBrush, 1.5) { DashStyle = new DashStyle(new[] { 4d, 3 }, 0) };
    private static readonly Pen MaskDashPen = new(AccentBrush, 1.5) { DashStyle = new DashStyle(new[] { 6d, 4 }, 0) };
    private static readonly Pen WhiteDashPen = new(Brushes.White, 1.5) { DashStyle = new DashStyle(new[] { 6d, 4 }, 0) };
    /// <summary>
    /// Same 6-on/4-off pattern as the white pen, shifted by half its 10-unit period, so drawing
    /// both gives alternating white and black dashes.
    /// </summary>
    private static readonly Pen BlackDashPen = new(Brushes.Black, 1.5) { DashStyle = new DashStyle(new[] { 6d, 4 }, 5) };
    private static readonly Pen SnapPen = new(AccentBrush, 2);

    /// <summary>
    /// AccentBrush is frozen before the pens that reference it; the backdrop and checker brushes
    /// are frozen in their own factories.
    /// </summary>
    static EditorCanvas() {
        AccentBrush.Freeze();
        AccentPen.Freeze();
        AccentDashPen.Freeze();
        AccentDashPen15.Freeze();
        MaskDashPen.Freeze();
        WhiteDashPen.Freeze();
        BlackDashPen.Freeze();
        SnapPen.Freeze();
    }

    /// <summary>
    /// Set once a select-tool drag passes the jitter threshold and BeginMutation has run, so that
    /// call happens at most once per gesture and vertex merging on release needs a real drag.
    /// </summary>
    private bool _didMutate;
    /// <summary>
    /// Snapshot taken at press; every move transforms this copy by the total delta, so per-move
    /// rounding and snapping never accumulate.
    /// </summary>
    private Annotation? _originalAnnotation;
    /// <summary>
    /// Press point in image coordinates, already clamped to the image.
    /// </summary>
    private PointD _startPoint;
    /// <summary>
    /// True only between a press on this element and its release, so stray move or up events are
    /// ignored.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Set by ModeAt when the press hits nothing, or hits nothing with Shift held; moves then draw
    /// a marquee instead of dragging an annotation.
    /// </summary>
    private bool _marqueeEligible;
    /// <summary>
    /// Current marquee in image coordinates, or null when no marquee is active.
    /// </summary>
    private RectD? _marqueeRect;

    /// <summary>
    /// Index -1 means the gesture has no target annotation.
    /// </summary>
    private DragMode _dragMode = new(DragKind.None, -1, -1, default);
    /// <summary>
    /// Selection kept when a marquee starts with Shift; each marquee update unions its hits with
    /// this set.
    /// </summary>
    private HashSet<Guid> _marqueeBase = new();

    public EditorCanvas(EditorModel model) {
        _model = model;
        // Focusable lets the Focus call on press succeed.
        Focusable = true;
        SnapsToDevicePixels = false;
    }

    public double Scale => Zoom / DpiScale;

    /// <summary>
    /// Horizontal device scale of the window the element is shown in, or 1 while the element is not
    /// yet connected to a presentation source.
    /// </summary>
    private double DpiScale => PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;

    /// <summary>
    /// availableSize is ignored. A 400×300 image at scale 1 gives 440×340, which the default
    /// 800×600 viewport then raises to 800×600.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) {
        var size = _model.ImageSize;
        double scale = Scale;
        return new Size(
            Math.Max(size.Width * scale + Padding * 2, Viewport.Width),
            Math.Max(size.Height * scale + Padding * 2, Viewport.Height));
    }

    /// <summary>
    /// Measure is invalidated because a new image size or zoom changes the layout size; visual
    /// invalidation covers a redraw at the same size.
    /// </summary>
    public void Refresh() {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Inverse of ImagePoint, without clamping, using the same origin and scale.
    /// </summary>
    public Point CanvasPoint(PointD imagePoint) {
        double scale = Scale;
        var origin = ContentOrigin;
        return new Point(origin.X + imagePoint.X * scale, origin.Y + imagePoint.Y * scale);
    }

    /// <summary>
    /// Centers the scaled image in the rendered size but never closer than Padding to the top-left.
    /// With width 800, a 400-wide image starts at 200; a 1000-wide image gives -100, which is
    /// raised to 20.
    /// </summary>
    private Point ContentOrigin {
        get {
            var size = _model.ImageSize;
            double scale = Scale;
            return new Point(
                Math.Max((RenderSize.Width - size.Width * scale) / 2, Padding),
                Math.Max((RenderSize.Height - size.Height * scale) / 2, Padding));
        }
    }

    /// <summary>
    /// Results are clamped to the image rectangle, so presses and drags outside it land on the
    /// nearest edge. With origin x 20 and scale 2, a canvas x of 10 gives -5, which is clamped to
    /// 0.
    /// </summary>
    private PointD ImagePoint(Point canvasPoint) {
        double scale = Scale;
        var origin = ContentOrigin;
        var size = _model.ImageSize;
        return new PointD(
            Math.Min(Math.Max((canvasPoint.X - origin.X) / scale, 0), size.Width),
            Math.Min(Math.Max((canvasPoint.Y - origin.Y) / scale, 0), size.Height));
    }

    private static Brush CreateBackdrop() {
        var brush = new SolidColorBrush(Color.FromRgb(42, 42, 46));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One 16-unit tile: near-opaque white with two translucent gray 8-unit squares on its
    /// diagonal. Absolute viewport units keep the square size independent of the rectangle being
    /// filled, and the pattern shows through transparent image areas.
    /// </summary>
    private static Brush CreateChecker() {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), null,
            new RectangleGeometry(new Rect(0, 0, 16, 16))));
        var gray = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));
        group.Children.Add(new GeometryDrawing(gray, null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
        group.Children.Add(new GeometryDrawing(gray, null, new RectangleGeometry(new Rect(8, 8, 8, 8))));
        var brush = new DrawingBrush(group) {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Backdrop is drawn untransformed over the whole element; everything after it uses the
    /// translated space. Committed annotations are clipped to the image; the draft, selection
    /// overlay, marquee and snap ring are drawn after the clip is removed, so they can extend past
    /// the image.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
        dc.DrawRectangle(BackdropBrush, null, new Rect(RenderSize));

        double scale = Scale;
        var size = _model.ImageSize;
        var rect = new Rect(0, 0, size.Width * scale, size.Height * scale);

        var origin = ContentOrigin;
        dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
        dc.DrawRectangle(CheckerBrush, null, rect);
        dc.DrawImage(_model.BaseImage, rect);
        dc.PushClip(new RectangleGeometry(rect));
        foreach (var annotation in _model.LayeredAnnotations) {
            AnnotationRenderer.Draw(dc, annotation, scale, _model);
        }
        // Removes only the clip; the translate stays pushed until the final Pop.
        dc.Pop();

        var draft = _model.Draft;
        if (draft != null) {
            AnnotationRenderer.Draw(dc, draft, scale, _model);
            // Outline around the draft's scaled rectangle, added for blur and crop drafts only.
            var focus = WpfGeometry.ToWpf(AnnotationGeometry.ScaledRect(draft, scale));
            if (draft.Tool == EditorTool.Blur) {
                dc.DrawRectangle(null, WhiteDashPen, focus);
            } else if (draft.Tool == EditorTool.Crop) {
                dc.DrawRectangle(null, WhiteDashPen, focus);
                dc.DrawRectangle(null, BlackDashPen, focus);
            }
        }

        DrawSelectionOverlay(dc, scale);

        if (_marqueeRect is { } marquee) {
            // Scaled by hand because the pushed translate applies only the origin, not the scale.
            var r = new Rect(marquee.X * scale, marquee.Y * scale, marquee.Width * scale, marquee.Height * scale);
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(31, 0, 120, 215)),
                AccentDashPen, r);
        }

        if (_model.SnapIndicator is { } snap) {
            // The 7-unit radius is in element units, so the ring keeps its screen size at any
            // zoom.
            dc.DrawEllipse(null, SnapPen,
                new Point(snap.X * scale, snap.Y * scale), 7, 7);
        }

        dc.Pop();
    }

    /// <summary>
    /// Runs only for the select tool. With more than one selected annotation, each gets a dashed
    /// box padded 4 units per side and no handles, and the method returns. A single selection gets
    /// a rotation handle plus either vertex dots or a box with resize handles.
    /// </summary>
    private void DrawSelectionOverlay(DrawingContext dc, double scale) {
        if (_model.Tool == EditorTool.Select && _model.SelectedIds.Count > 1) {
            foreach (var annotation in _model.Annotations.Where(a => _model.SelectedIds.Contains(a.Id))) {
                var b = AnnotationGeometry.Bounds(annotation);
                var r = new Rect(b.MinX * scale - 4, b.MinY * scale - 4, b.Width * scale + 8, b.Height * scale + 8);
                dc.DrawRectangle(null, AccentDashPen15, r);
            }
            return;
        }

        if (_model.Tool == EditorTool.Select && _model.SelectedIndex is { } index) {
            var annotation = _model.Annotations[index];
            var b = AnnotationGeometry.Bounds(annotation);
            int pushed = 0;
            // Rotation is stored in radians; RotateTransform takes degrees around the scaled
            // bounds center, so the handles turn with the annotation. pushed counts the transforms
            // to pop at the end.
            if (annotation.Rotation != 0) {
                dc.PushTransform(new RotateTransform(
                    annotation.Rotation * 180 / Math.PI,
                    b.MidX * scale, b.MidY * scale));
                pushed++;
            }

            // Rotation handle sits 24 element units above the top edge at every zoom;
            // HandleModeFor tests the same spot as 24 / scale image units.
            var handle = new Point(b.MidX * scale, b.MinY * scale - 24);
            dc.DrawLine(AccentPen, new Point(b.MidX * scale, b.MinY * scale - 3),
                new Point(handle.X, handle.Y + 5));
            dc.DrawEllipse(Brushes.White, new Pen(AccentBrush, 1.5), handle, 5, 5);

            // Vertex-editable tools show only vertex dots, matching HandleModeFor, which never
            // returns a resize mode for them.
            if (annotation.Tool.IsVertexEditable()) {
                foreach (var vertex in annotation.Points) {
                    DrawVertexDot(dc, vertex, scale);
                }
            } else {
                // Images show their dashed path with vertex dots and, below, still get the resize
                // box.
                if (annotation.Tool == EditorTool.Image) {
                    dc.DrawGeometry(null, MaskDashPen,
                        WpfGeometry.ToGeometry(AnnotationGeometry.Path(annotation, scale), false));
                    foreach (var vertex in annotation.Points) {
                        DrawVertexDot(dc, vertex, scale);
                    }
                }
                var rect = new Rect(b.MinX * scale - 3, b.MinY * scale - 3, b.Width * scale + 6, b.Height * scale + 6);
                dc.DrawRectangle(null, AccentDashPen, rect);
                foreach (var h in SelectionHandles(annotation)) {
                    var hp = h.Point(b);
                    dc.DrawRectangle(Brushes.White, AccentPen,
                        new Rect(hp.X * scale - 4, hp.Y * scale - 4, 8, 8));
                }
            }

            for (int i = 0; i < pushed; i++) {
                dc.Pop();
            }
        }
    }

    private static void DrawVertexDot(DrawingContext dc, PointD vertex, double scale) {
        dc.DrawEllipse(Brushes.White, new Pen(AccentBrush, 1.5),
            new Point(vertex.X * scale, vertex.Y * scale), 5, 5);
    }

    /// <summary>
    /// Drawing and hit testing both use this list, so the visible handles are exactly the ones that
    /// respond.
    /// </summary>
    private static ResizeHandle[] SelectionHandles(Annotation annotation) {
        switch (annotation.Tool) {
            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
            case EditorTool.Text:
                return ResizeHandleExtensions.Corners;
            default:
                return ResizeHandleExtensions.All;
        }
    }

    /// <summary>
    /// Index points into _model.Annotations; VertexIndex is used by Vertex drags and Handle by
    /// Resize drags, and unused values stay -1 or default.
    /// </summary>
    private record struct DragMode(DragKind Kind, int Index, int VertexIndex, ResizeHandle Handle);
    private enum DragKind { None, Move, Vertex, Resize, Rotate }

    private static bool ShiftDown => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    /// <summary>
    /// Called on each select-tool press; besides returning a mode it changes the selection and
    /// _marqueeEligible. Handles of the current selection are tested before shapes, so a handle
    /// outside the shape still wins. A hit then selects the topmost annotation and starts a vertex
    /// drag near a point or a move otherwise. A miss clears the selection and allows a marquee.
    /// </summary>
    private DragMode ModeAt(PointD point, double scale) {
        // With Shift held no drag starts: a hit toggles that annotation in the selection, and a
        // miss starts an additive marquee.
        if (ShiftDown) {
            if (HitIndex(point, scale) is { } toggleHit) {
                _model.ToggleSelection(_model.Annotations[toggleHit].Id);
                _marqueeEligible = false;
            } else {
                _marqueeEligible = true;
            }
            return new DragMode(DragKind.None, -1, -1, default);
        }
        _marqueeEligible = false;

        if (_model.SelectedIndex is { } selectedIndex) {
            if (HandleModeFor(_model.Annotations[selectedIndex], selectedIndex, point, scale) is { } handleMode) {
                return handleMode;
            }
        }
        if (HitIndex(point, scale) is { } hit) {
            var annotation = _model.Annotations[hit];
            _model.SelectedId = annotation.Id;
            // Ten element units in image units; at scale 2 that is 5 image units.
            double tolerance = 10 / scale;
            if (annotation.Tool.IsVertexEditable() || annotation.Tool == EditorTool.Image) {
                // Points are stored unrotated, so the press is moved into object space before the
                // distance test.
                var local = AnnotationGeometry.ToObjectSpace(point, annotation);
                for (int i = 0; i < annotation.Points.Count; i++) {
                    if (annotation.Points[i].DistanceTo(local) <= tolerance) {
                        return new DragMode(DragKind.Vertex, hit, i, default);
                    }
                }
            }
            return new DragMode(DragKind.Move, hit, -1, default);
        }
        _model.SelectedId = null;
        _marqueeEligible = true;
        return new DragMode(DragKind.None, -1, -1, default);
    }

    /// <summary>
    /// Tests, in order: the rotation handle; vertices of vertex-editable tools, which return null
    /// after that so resize never applies to them; resize handles; and finally image vertices. All
    /// distances are measured in object space, so rotated annotations respond where their handles
    /// are drawn.
    /// </summary>
    private DragMode? HandleModeFor(Annotation annotation, int index, PointD point, double scale) {
        double tolerance = 10 / scale;
        var local = AnnotationGeometry.ToObjectSpace(point, annotation);
        var bounds = AnnotationGeometry.Bounds(annotation);
        var rotationHandle = new PointD(bounds.MidX, bounds.MinY - 24 / scale);
        if (rotationHandle.DistanceTo(local) <= tolerance) {
            return new DragMode(DragKind.Rotate, index, -1, default);
        }
        if (annotation.Tool.IsVertexEditable()) {
            for (int i = 0; i < annotation.Points.Count; i++) {
                if (annotation.Points[i].DistanceTo(local) <= tolerance) {
                    return new DragMode(DragKind.Vertex, index, i, default);
                }
            }
            return null;
        }
        foreach (var handle in SelectionHandles(annotation)) {
            if (handle.Point(bounds).DistanceTo(local) <= tolerance) {
                return new DragMode(DragKind.Resize, index, -1, handle);
            }
        }
        if (annotation.Tool == EditorTool.Image) {
            for (int i = 0; i < annotation.Points.Count; i++) {
                if (annotation.Points[i].DistanceTo(local) <= tolerance) {
                    return new DragMode(DragKind.Vertex, index, i, default);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a neighbor of vertex vi that lies within 10 element units. This drives the snap ring
    /// during a drag and removes vi on release. Nothing is returned at the minimum count (2 for
    /// line and arrow, 3 otherwise). Closed shapes wrap, so vertex 0 of 4 checks 3 and 1; open
    /// shapes give end vertices one neighbor.
    /// </summary>
    private static int? MergeNeighborIndex(Annotation annotation, int vi, double scale) {
        if (!annotation.Tool.IsVertexEditable() && annotation.Tool != EditorTool.Image) return null;
        int count = annotation.Points.Count;
        int minCount = annotation.Tool == EditorTool.Line || annotation.Tool == EditorTool.Arrow ? 2 : 3;
        if (count <= minCount || vi >= count) return null;
        bool closed = annotation.Tool == EditorTool.Polygon || annotation.Tool == EditorTool.Image;
        var neighbors = new List<int>();
        if (closed) {
            neighbors.Add((vi + count - 1) % count);
            neighbors.Add((vi + 1) % count);
        } else {
            if (vi > 0) neighbors.Add(vi - 1);
            if (vi < count - 1) neighbors.Add(vi + 1);
        }
        double tolerance = 10 / scale;
        var p = annotation.Points[vi];
        foreach (var neighbor in neighbors) {
            if (neighbor == vi) continue;
            var q = annotation.Points[neighbor];
            if (Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)) <= tolerance) {
                return neighbor;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the layered order from its end so the annotation drawn on top wins. The result is an
    /// index into Annotations, found by Id because the two orders can differ; null if the Id is
    /// absent.
    /// </summary>
    private int? HitIndex(PointD point, double scale) {
        double tolerance = 6 / scale;
        foreach (var annotation in Enumerable.Reverse(_model.LayeredAnnotations)) {
            if (AnnotationGeometry.HitTest(annotation, point, tolerance)) {
                int index = _model.Annotations.FindIndex(a => a.Id == annotation.Id);
                return index < 0 ? null : index;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a new annotation built from the press-time original and the total pointer delta,
    /// leaving the original untouched. Vertex drags also update the model's SnapIndicator as a side
    /// effect.
    /// </summary>
    private Annotation Transformed(Annotation original, DragMode mode, PointD start, PointD current, double scale) {
        var clone = original.Clone();
        var delta = new SizeD(current.X - start.X, current.Y - start.Y);
        switch (mode.Kind) {
            case DragKind.Move:
                // A move shifts every point by the delta, and for images the frame too.
                clone.Points = original.Points.Select(p => new PointD(p.X + delta.Width, p.Y + delta.Height)).ToList();
                if (original.Tool == EditorTool.Image) {
                    clone.ImageFrame = original.ImageFrame.OffsetBy(delta.Width, delta.Height);
                }
                break;
            case DragKind.Vertex:
                int vi = mode.VertexIndex;
                if (vi < clone.Points.Count) {
                    // The delta is rotated back by the annotation's rotation, because points are
                    // stored in unrotated object space.
                    var localDelta = AnnotationGeometry.RotateVector(delta, -original.Rotation);
                    var p = new PointD(original.Points[vi].X + localDelta.Width, original.Points[vi].Y + localDelta.Height);
                    bool unrotated = original.Rotation == 0;
                    bool endpoints = original.Tool == EditorTool.Line || original.Tool == EditorTool.Arrow;
                    // Only polygon corners and the two ends of a line or arrow snap; the inner
                    // points of a polyline never do. The indicator from the last move is cleared
                    // first, so a vertex that neither snaps nor merges shows none.
                    _model.SnapIndicator = null;
                    // Because && binds tighter than ||, this reads as a polygon vertex, or the
                    // first or last point of a line or arrow. The annotation's own id goes to
                    // SnapPoint with a 12-unit screen tolerance.
                    if (unrotated && (original.Tool == EditorTool.Polygon || (endpoints && vi == 0 || endpoints && vi == clone.Points.Count - 1))) {
                        if (_model.SnapPoint(p, clone.Id, 12 / scale) is { } point) {
                            p = point;
                            _model.SnapIndicator = point;
                        } else {
                            _model.SnapIndicator = null;
                        }
                    }
                    clone.Points[vi] = p;
                    // A pending merge replaces any snap ring with the neighbor the vertex will
                    // fold into on release.
                    if (original.Rotation == 0 && MergeNeighborIndex(clone, vi, scale) is { } ni) {
                        _model.SnapIndicator = clone.Points[ni];
                    }
                }
                break;
            case DragKind.Resize: {
                var bounds = AnnotationGeometry.Bounds(original);
                // Bounds with zero width or height are skipped, since the scale factors below
                // would divide by zero; the clone stays unchanged.
                if (bounds.Width > 0 && bounds.Height > 0) {
                    var localDelta = AnnotationGeometry.RotateVector(delta, -original.Rotation);
                    var newBounds = mode.Handle.Resize(bounds, localDelta, 8);
                    if (clone.Tool == EditorTool.Text) {
                        clone.Points = new List<PointD> { newBounds.Origin };
                        // Text keeps one origin point and scales its font by the height ratio,
                        // with a floor of 6: height 20 to 30 turns font 12 into 18.
                        clone.FontSize = Math.Max(6, original.FontSize * newBounds.Height / bounds.Height);
                    } else if (clone.Tool == EditorTool.Stamp || clone.Tool == EditorTool.Dot || clone.Tool == EditorTool.Check) {
                        // Badges keep one center point, and their size comes from Width. New
                        // bounds of 80×64 give diameter 64 and Width 8, with a floor of 1.
                        double diameter = Math.Min(newBounds.Width, newBounds.Height);
                        clone.Width = Math.Max(1, diameter / 8);
                        clone.Points = new List<PointD> { new(newBounds.MidX, newBounds.MidY) };
                    } else {
                        // Maps old bounds linearly onto new ones: with MinX 10, width 100 growing
                        // to 200, a point at x 60 moves to 10 + 50 × 2 = 110.
                        double sx = newBounds.Width / bounds.Width;
                        double sy = newBounds.Height / bounds.Height;
                        PointD Map(PointD p) => new(newBounds.MinX + (p.X - bounds.MinX) * sx, newBounds.MinY + (p.Y - bounds.MinY) * sy);
                        clone.Points = original.Points.Select(Map).ToList();
                        // The image frame is rescaled only for corner handles; edge handles
                        // reshape the points but leave the frame as it was.
                        if (original.Tool == EditorTool.Image && mode.Handle.IsCorner()) {
                            clone.ImageFrame = new RectD(
                                newBounds.MinX + (original.ImageFrame.MinX - bounds.MinX) * sx,
                                newBounds.MinY + (original.ImageFrame.MinY - bounds.MinY) * sy,
                                original.ImageFrame.Width * sx,
                                original.ImageFrame.Height * sy);
                        }
                    }
                }
                break;
            }
            case DragKind.Rotate:
                var rotationBounds = AnnotationGeometry.Bounds(original);
                var center = new PointD(rotationBounds.MidX, rotationBounds.MidY);
                // Angle swept around the bounds center between press and pointer. For center
                // (0,0), start (10,0) and current (0,10), that is π/2.
                double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
                double currentAngle = Math.Atan2(current.Y - center.Y, current.X - center.X);
                double deltaAngle = currentAngle - startAngle;
                // Point-based tools have their points rotated and keep their Rotation; every other
                // tool accumulates the angle in Rotation.
                if (original.Tool == EditorTool.Pen || original.Tool == EditorTool.Highlighter || original.Tool == EditorTool.Line || original.Tool == EditorTool.Arrow || original.Tool == EditorTool.Polygon) {
                    clone.Points = original.Points.Select(p => AnnotationGeometry.Rotate(p, deltaAngle, center)).ToList();
                } else {
                    clone.Rotation = original.Rotation + deltaAngle;
                }
                break;
        }
        return clone;
    }

    /// <summary>
    /// A double-click is handed off and starts no drag. Any other press captures the mouse, so move
    /// and up events still arrive when the pointer leaves the element.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        Focus();
        var p = ImagePoint(e.GetPosition(this));
        var scale = Scale;
        if (e.ClickCount == 2) {
            HandleDoubleClick(p, scale);
            e.Handled = true;
            return;
        }
        _dragging = true;
        _startPoint = p;
        CaptureMouse();
        switch (_model.Tool) {
            case EditorTool.Select:
                _dragMode = ModeAt(p, scale);
                // The original is kept only for a valid index; with null, moves cannot transform
                // anything.
                _originalAnnotation = _dragMode.Index < _model.Annotations.Count && _dragMode.Index >= 0
                    ? _model.Annotations[_dragMode.Index] : null;
                if (_marqueeEligible) {
                    // With Shift, the current selection is the marquee base; without it the base
                    // is empty, and ModeAt has already cleared the selection.
                    _marqueeBase = ShiftDown ? new HashSet<Guid>(_model.SelectedIds) : new HashSet<Guid>();
                }
                InvalidateVisual();
                break;
            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
                var stampAnn = NewAnnotation(p);
                stampAnn.Hollow = _model.DotStyle == DotStyle.Hollow;
                stampAnn.LabelOutside = _model.DotStyle == DotStyle.Hollow;
                stampAnn.ShowName = _model.Tool == EditorTool.Stamp && _model.StampShowName;
                switch (_model.Tool) {
                    case EditorTool.Stamp:
                        stampAnn.Stamp = _model.StampType;
                        // Number circles and dots show the next number now, but the counter only
                        // advances when the badge is committed on release.
                        if (_model.StampType == StampType.NumberCircle) {
                            stampAnn.Text = _model.NextDotNumber.ToString();
                        }
                        break;
                    case EditorTool.Check:
                        stampAnn.Text = "✓";
                        break;
                    default:
                        stampAnn.Text = _model.NextDotNumber.ToString();
                        break;
                }
                _model.Draft = stampAnn;
                InvalidateVisual();
                break;
            case EditorTool.Pen:
            case EditorTool.Highlighter:
                _model.Draft = NewAnnotation(p);
                InvalidateVisual();
                break;
            case EditorTool.Text:
                // Nothing happens on press; the release requests a text editor at the pointer.
                break;
            default:
                var startP = p;
                if (_model.Tool == EditorTool.Line || _model.Tool == EditorTool.Arrow) {
                    // Line and arrow starts snap with no id excluded.
                    if (_model.SnapPoint(startP, null, 12 / scale) is { } snapped) {
                        startP = snapped;
                    }
                }
                var draft = NewAnnotation(startP);
                if (_model.Tool == EditorTool.Rectangle || _model.Tool == EditorTool.Ellipse) {
                    draft.Filled = _model.ShapeFilled;
                }
                _model.Draft = draft;
                InvalidateVisual();
                break;
        }
    }

    /// <summary>
    /// Ignored unless the drag began on this element and the left button is still held.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed) return;
        var p = ImagePoint(e.GetPosition(this));
        double scale = Scale;
        switch (_model.Tool) {
            case EditorTool.Select:
                if (_marqueeEligible) {
                    // The selection is rebuilt from the base on every move, so annotations that
                    // leave the rectangle drop out again. Bounds are grown by 2 image units before
                    // the test.
                    var rect = RectD.FromPoints(_startPoint, p);
                    _marqueeRect = rect;
                    var hits = _model.Annotations
                        .Where(a => AnnotationGeometry.Bounds(a).InsetBy(-2, -2).Intersects(rect))
                        .Select(a => a.Id);
                    _model.SelectedIds = new HashSet<Guid>(_marqueeBase.Union(hits));
                    InvalidateVisual();
                } else if (_originalAnnotation != null && _dragMode.Index >= 0 && _dragMode.Index < _model.Annotations.Count) {
                    if (!_didMutate) {
                        double dx = Math.Abs(p.X - _startPoint.X), dy = Math.Abs(p.Y - _startPoint.Y);
                        // Movement within 2 element units per axis is treated as jitter, so a
                        // plain click starts no mutation. At scale 2 this is 1 image unit.
                        if (dx <= 2 / scale && dy <= 2 / scale) break;
                        _model.BeginMutation();
                        _didMutate = true;
                    }
                    // The list entry is replaced on every move with a fresh transform of the
                    // press-time original.
                    _model.Annotations[_dragMode.Index] = Transformed(_originalAnnotation, _dragMode, _startPoint, p, scale);
                    InvalidateVisual();
                }
                break;
            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
                if (_model.Draft is { } stampDraft) {
                    stampDraft.Points = new List<PointD> { p };
                    InvalidateVisual();
                }
                break;
            case EditorTool.Pen:
            case EditorTool.Highlighter:
                // Pen and highlighter append every reported position.
                _model.Draft?.Points.Add(p);
                InvalidateVisual();
                break;
            case EditorTool.Text:
                break;
            default:
                if (_model.Draft is { } draft) {
                    var snapP = p;
                    if (_model.Tool == EditorTool.Line || _model.Tool == EditorTool.Arrow) {
                        if (_model.SnapPoint(p, null, 12 / scale) is { } snapped) {
                            snapP = snapped;
                            _model.SnapIndicator = snapped;
                        } else {
                            _model.SnapIndicator = null;
                        }
                    }
                    if (draft.Points.Count > 0) {
                        // Shape drafts keep the first point and replace the second, so they always
                        // hold two points.
                        draft.Points = new List<PointD> { draft.Points[0], snapP };
                    }
                    InvalidateVisual();
                }
                break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        var p = ImagePoint(e.GetPosition(this));
        switch (_model.Tool) {
            case EditorTool.Select:
                // After a real vertex drag, if the dragged vertex ended within merge distance of a
                // neighbor, it is removed so the neighbor takes its place.
                if (_dragMode.Kind == DragKind.Vertex && _didMutate && _dragMode.Index < _model.Annotations.Count) {
                    if (MergeNeighborIndex(_model.Annotations[_dragMode.Index], _dragMode.VertexIndex, Scale) is { } merge
                        && merge != _dragMode.VertexIndex) {
                        _model.Annotations[_dragMode.Index].Points.RemoveAt(_dragMode.VertexIndex);
                    }
                }
                // Gesture state is reset however the drag ended.
                _didMutate = false;
                _dragMode = new DragMode(DragKind.None, -1, -1, default);
                _originalAnnotation = null;
                _model.SnapIndicator = null;
                _marqueeEligible = false;
                _marqueeRect = null;
                _marqueeBase = new HashSet<Guid>();
                _model.Notify();
                break;
            case EditorTool.Text:
                // A null annotation asks the host to create new text at the release point.
                TextEditRequested?.Invoke(p, null);
                break;
            case EditorTool.Crop:
                if (_model.Draft is { } crop) {
                    // Crops of 3 units or less in either direction are dropped; the draft is
                    // cleared either way.
                    if (crop.Rect.Width > 3 && crop.Rect.Height > 3) {
                        _model.ApplyCrop(crop.Rect);
                    }
                }
                _model.Draft = null;
                _model.Notify();
                break;
            default:
                if (_model.Draft is { } draft) {
                    _model.Commit(draft, true);
                    // The badge counter advances only when a numbered badge was committed.
                    if (draft.IsNumberBadge) {
                        _model.NextDotNumber++;
                    }
                }
                _model.Draft = null;
                _model.SnapIndicator = null;
                _model.Notify();
                break;
        }
        // Raised after every release that ends a press on this element, whatever the tool.
        InteractionEnded?.Invoke();
    }

    /// <summary>
    /// Carries the edit position and the existing annotation to reopen, or null for new text.
    /// </summary>
    public event Action<PointD, Annotation?>? TextEditRequested;
    public event Action? InteractionEnded;

    /// <summary>
    /// Select tool only. Three passes run, each from the topmost index down, and the first match
    /// wins: insert a vertex on the nearest edge of a vertex-editable shape or image; turn a hit
    /// rectangle into a polygon; or take out a hit text and request its editing. BeginMutation runs
    /// before each change.
    /// </summary>
    private void HandleDoubleClick(PointD point, double scale) {
        if (_model.Tool != EditorTool.Select) return;
        double tolerance = 8 / scale;
        for (int index = _model.Annotations.Count - 1; index >= 0; index--) {
            var annotation = _model.Annotations[index];
            if ((annotation.Tool.IsVertexEditable() || annotation.Tool == EditorTool.Image)
                && AnnotationGeometry.NearestSegmentPoint(annotation, AnnotationGeometry.ToObjectSpace(point, annotation)) is { } nearest
                && nearest.Distance <= tolerance + annotation.Width / 2) {
                _model.BeginMutation();
                // The new point goes right after the start of the nearest segment.
                annotation.Points.Insert(nearest.SegmentIndex + 1, nearest.Point);
                _model.SelectedId = annotation.Id;
                _model.Notify();
                return;
            }
        }
        for (int index = _model.Annotations.Count - 1; index >= 0; index--) {
            var annotation = _model.Annotations[index];
            if (annotation.Tool == EditorTool.Rectangle && AnnotationGeometry.HitTest(annotation, point, tolerance)) {
                var r = annotation.Rect;
                var center = new PointD(r.MidX, r.MidY);
                var mask = annotation.Clone();
                mask.Tool = EditorTool.Polygon;
                mask.Rotation = 0;
                // The rectangle's rotation is baked into the four corners, turned around its
                // center, and Rotation is then reset to 0.
                mask.Points = new List<PointD> {
                    new(r.MinX, r.MinY), new(r.MaxX, r.MinY), new(r.MaxX, r.MaxY), new(r.MinX, r.MaxY)
                }.Select(p => AnnotationGeometry.Rotate(p, annotation.Rotation, center)).ToList();
                _model.BeginMutation();
                // A vertex is added only when the click lies near an edge; the conversion happens
                // either way.
                if (AnnotationGeometry.NearestSegmentPoint(mask, point) is { Distance: var d } nearest
                    && d <= tolerance + annotation.Width / 2) {
                    mask.Points.Insert(nearest.SegmentIndex + 1, nearest.Point);
                }
                _model.Annotations[index] = mask;
                _model.SelectedId = mask.Id;
                _model.Notify();
                return;
            }
        }
        for (int index = _model.Annotations.Count - 1; index >= 0; index--) {
            var annotation = _model.Annotations[index];
            if (annotation.Tool == EditorTool.Text && AnnotationGeometry.HitTest(annotation, point, tolerance)) {
                _model.BeginMutation();
                // The text is removed before the event fires, and the handler receives the removed
                // annotation and its start point.
                _model.Annotations.RemoveAt(index);
                _model.SelectedId = null;
                _model.Notify();
                TextEditRequested?.Invoke(annotation.Start, annotation);
                return;
            }
        }
    }

    /// <summary>
    /// New annotations take the model's current tool, color, stroke width and arrow-head scale,
    /// starting from one point.
    /// </summary>
    private Annotation NewAnnotation(PointD point) {
        return new Annotation {
            Tool = _model.Tool,
            Points = new List<PointD> { point },
            ColorHex = _model.ColorHex,
            Width = _model.StrokeWidth,
            HeadScale = _model.ArrowHeadScale
        };
    }
}
