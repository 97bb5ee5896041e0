/*
 * Holds the state of one annotation session: a frozen base bitmap, an ordered list of annotations,
 * the current tool settings and the selection. Editing methods check their input, take an undo
 * snapshot through PushUndo, change the image or the annotations, then raise Changed through
 * Notify so views can redraw. Undo and Redo move whole snapshots between two stacks, restoring
 * cloned annotations. Recently used colours form a list of at most ten that is saved as JSON in
 * the user's application data folder.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapBar.Core;

namespace SnapBar.Win.Editor;

/// <summary>
/// Single source of truth for an open annotation session, matching macOS EditorModel:
/// base image + shape list (above in z-order than the image) + tools + undo/redo.
/// </summary>
public sealed class EditorModel
{
    public BitmapSource BaseImage { get; private set; }
    /// <summary>
    /// List order is insertion order and breaks ties in LayeredAnnotations. Undo, Redo and restore
    /// assign a new list, so a reference held from before points at the old list afterwards.
    /// </summary>
    public List<Annotation> Annotations { get; private set; } = new();

    public SnapBar.Core.EditorTool Tool = SnapBar.Core.EditorTool.Rectangle;
    public string ColorHex = "FF3B30";
    public double StrokeWidth = 8;
    public double ArrowHeadScale = 1.5;
    /// <summary>
    /// At construction and after a badge is deleted, this is one more than the highest numeric
    /// badge text. Snapshots carry it, so undo also restores the numbering.
    /// </summary>
    public int NextDotNumber = 1;
    public Annotation? Draft;
    public DotStyle DotStyle;
    public StampType StampType;
    public bool StampShowName;
    public bool ShapeFilled;
    public PointD? SnapIndicator;
    public List<string> RecentColors = new();
    /// <summary>Все выделенные (множественный выбор, Shift как на macOS).</summary>
    public HashSet<Guid> SelectedIds = new();
    /// <summary>
    /// Yields an id only when exactly one shape is selected, so recolour, width, flatten and the
    /// property setters do nothing on a multi-selection. Setting it replaces the set, and null
    /// clears it.
    /// </summary>
    public Guid? SelectedId
    {
        get => SelectedIds.Count == 1 ? SelectedIds.First() : null;
        set => SelectedIds = value == null ? new() : new() { value.Value };
    }

    /// <summary>
    /// Null when there is no single selection or when the selected id is no longer in the list, for
    /// example after an undo removed that shape.
    /// </summary>
    public int? SelectedIndex
    {
        get
        {
            if (SelectedId is not { } id) return null;
            var i = Annotations.FindIndex(a => a.Id == id);
            return i < 0 ? null : i;
        }
    }

    public void ToggleSelection(Guid id)
    {
        // Remove returns false when the id is absent, so one call either deselects or adds.
        if (!SelectedIds.Remove(id))
            SelectedIds.Add(id);
    }

    public SnapBar.Core.SizeD ImageSize => new(BaseImage.PixelWidth, BaseImage.PixelHeight);

    /// <summary>Гауссово размытие через WPF BlurEffect (как CIGaussianBlur на macOS).</summary>
    private (BitmapSource Source, BitmapSource Result)? _blurCache;

    /// <summary>
    /// The cache is keyed by reference to BaseImage, so a crop, flatten or undo that swaps the
    /// image makes the next read blur once more. Empty images give null.
    /// </summary>
    public BitmapSource? BlurredImage
    {
        get
        {
            if (_blurCache is { } cached && cached.Source == BaseImage)
                return cached.Result;
            var blurred = GaussianBlur(BaseImage);
            if (blurred == null) return null;
            _blurCache = (BaseImage, blurred);
            return blurred;
        }
    }

    private static BitmapSource? GaussianBlur(BitmapSource image)
    {
        int W = image.PixelWidth, H = image.PixelHeight;
        if (W < 1 || H < 1) return null;
        // The radius is at least 8: a 600x400 image gives 6, raised to 8, so BlurEffect uses 24; a
        // 3000x2000 image gives 30, so it uses 90.
        double radius = Math.Max(8, Math.Max(W, H) / 100.0);
        var img = new System.Windows.Controls.Image
        {
            Source = image,
            Width = W,
            Height = H,
            Stretch = Stretch.Fill,
            Effect = new System.Windows.Media.Effects.BlurEffect
            {
                Radius = radius * 3,   // WPF radius ≈ σ
                KernelType = System.Windows.Media.Effects.KernelType.Gaussian
            }
        };
        // Measure and Arrange give the off-screen element a layout of W by H before it is rendered
        // into the bitmap.
        img.Measure(new Size(W, H));
        img.Arrange(new Rect(0, 0, W, H));
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(img);
        // The result is frozen like every other image the model keeps.
        rtb.Freeze();
        return rtb;
    }

    private sealed record Snapshot(BitmapSource Image, List<Annotation> Annotations, int NextDotNumber);

    private readonly List<Snapshot> _undoStack = new();
    private readonly List<Snapshot> _redoStack = new();
    public event Action? Changed;

    /// <summary>
    /// The list that is passed in becomes Annotations itself; it is not copied. Badge texts "1",
    /// "3" and "x" give a maximum of 3 and a next number of 4, because text that is not numeric
    /// counts as 0. With no badges the next number is 1.
    /// </summary>
    public EditorModel(BitmapSource image, List<Annotation>? annotations = null)
    {
        BaseImage = Frozen(image);
        Annotations = annotations ?? new List<Annotation>();
        RecentColors = LoadRecentColors();
        int maxDot = Annotations.Where(a => a.IsNumberBadge)
            .Select(a => int.TryParse(a.Text, out int n) ? n : 0).DefaultIfEmpty(0).Max();
        NextDotNumber = maxDot + 1;
    }

    private static BitmapSource Frozen(BitmapSource image)
    {
        // Images that cannot be frozen are returned unchanged.
        if (image.CanFreeze && !image.IsFrozen) image.Freeze();
        return image;
    }

    private void PushUndo()
    {
        // Annotations are deep-cloned because they are edited in place. The image is kept by
        // reference and relies on being frozen. Any new edit discards the redo branch and ends a
        // run of recolours or width changes.
        _colorUndoId = _widthUndoId = null;
        _undoStack.Add(new Snapshot(BaseImage, Annotations.Select(a => a.Clone()).ToList(), NextDotNumber));
        _redoStack.Clear();
        IsDirty = true;
    }

    /// <summary>
    /// Lets a caller record an undo step before changing annotations or fields directly. The caller
    /// then calls Notify itself.
    /// </summary>
    public void BeginMutation() => PushUndo();
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public bool IsDirty { get; private set; }

    public void MarkSaved()
    {
        // Clearing the run ids makes the first recolour or width change after a save start a new
        // undo step.
        IsDirty = false;
        _colorUndoId = _widthUndoId = null;
    }

    public void Notify() => Changed?.Invoke();

    public void Commit(Annotation annotation, bool recordUndo = true)
    {
        // Passing false adds the shape without a new step, for a caller that has already called
        // BeginMutation. Image annotations leave the recent colours alone.
        if (recordUndo) PushUndo();
        Annotations.Add(annotation);
        if (annotation.Tool != SnapBar.Core.EditorTool.Image)
            NoteColorUsed(annotation.ColorHex);
        Notify();
    }

    private Guid? _colorUndoId;
    private Guid? _widthUndoId;

    /// <summary>Красит выделенную фигуру (один шаг отмены на серию перекрашиваний).</summary>
    public void ApplyColorToSelection(string newColorHex)
    {
        // Returns early when the colour is unchanged, so no empty undo step is recorded.
        if (SelectedIndex is not int i || Annotations[i].ColorHex == newColorHex) return;
        // A new undo step is pushed only when the selection differs from the one that last
        // recorded a recolour, or another step, an undo or a save came between. Repeated
        // recolours of one shape therefore collapse into one step.
        if (_colorUndoId != SelectedId) { PushUndo(); _colorUndoId = SelectedId; }
        Annotations[i].ColorHex = newColorHex;
        Notify();
    }

    public void ApplyWidthToSelection(double width)
    {
        if (SelectedIndex is not int i) return;
        var a = Annotations[i];
        // Text shapes treat the width as a font size: width 4 gives 12, and width 1 gives 3, which
        // is raised to 6. Other shapes store the width unchanged.
        double newSize = Math.Max(6, width * 3);          // как на macOS
        if (a.Tool == SnapBar.Core.EditorTool.Text)
        {
            if (a.FontSize == newSize) return;
        }
        else if (a.Width == width)
        {
            return;
        }
        // Repeated width changes on the same shape collapse into one undo step, in the same way as
        // recolours.
        if (_widthUndoId != SelectedId) { PushUndo(); _widthUndoId = SelectedId; }
        if (a.Tool == SnapBar.Core.EditorTool.Text)
            a.FontSize = newSize;
        else
            a.Width = width;
        Notify();
    }

    public void SetLabelOutside(bool outside)
    {
        if (SelectedIndex is not int i || Annotations[i].LabelOutside == outside) return;
        // Each real toggle gets its own undo step; setting the current value does nothing.
        PushUndo();
        Annotations[i].LabelOutside = outside;
        Notify();
    }

    public void SetFilled(bool filled)
    {
        if (SelectedIndex is not int i || Annotations[i].Filled == filled) return;
        PushUndo();
        Annotations[i].Filled = filled;
        Notify();
    }

    public void SetShowName(bool show)
    {
        if (SelectedIndex is not int i || Annotations[i].ShowName == show) return;
        PushUndo();
        Annotations[i].ShowName = show;
        Notify();
    }

    public void NoteColorUsed(string hex)
    {
        // Moves the colour to the front without duplicates. With the list A, B, C, using B gives
        // B, A, C. The list is then cut to ten entries and written to disk on every call.
        RecentColors.RemoveAll(h => h == hex);
        RecentColors.Insert(0, hex);
        if (RecentColors.Count > 10) RecentColors.RemoveRange(10, RecentColors.Count - 10);
        SaveRecentColors();
    }

    private static string RecentColorsPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SnapBar", "recent-colors.json");

    private static List<string> LoadRecentColors()
    {
        // A missing file, invalid JSON or a JSON null all give an empty list.
        try { return JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(RecentColorsPath)) ?? new(); }
        catch { return new(); }
    }

    private void SaveRecentColors()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecentColorsPath)!);
            System.IO.File.WriteAllText(RecentColorsPath, JsonSerializer.Serialize(RecentColors));
        }
        catch { /* best effort */ }
    }

    public void DeleteSelected()
    {
        if (SelectedIds.Count == 0) return;
        PushUndo();
        var removed = Annotations.Where(a => SelectedIds.Contains(a.Id)).ToList();
        Annotations.RemoveAll(a => SelectedIds.Contains(a.Id));
        // Existing badges are not renumbered. With badges 1, 2 and 3, deleting 3 makes the next
        // number 3, while deleting 2 leaves it at 4.
        if (removed.Any(a => a.IsNumberBadge))
        {
            int maxDot = Annotations.Where(a => a.IsNumberBadge)
                .Select(a => int.TryParse(a.Text, out int n) ? n : 0).DefaultIfEmpty(0).Max();
            NextDotNumber = maxDot + 1;
        }
        SelectedIds = new();
        Notify();
    }

    /// <summary>Rasterize the selected shape back into the image (Flatten).</summary>
    public void FlattenSelected()
    {
        if (SelectedIndex is not int i) return;
        // The renderer receives the model and the shape. If it returns null, no undo step is
        // recorded and nothing changes.
        var baked = AnnotationRenderer.Flatten(Annotations[i], this);
        if (baked == null) return;
        PushUndo();
        BaseImage = Frozen(baked);
        // The index found before baking is still valid because the list has not changed since.
        Annotations.RemoveAt(i);
        SelectedId = null;
        Notify();
    }

    /// <summary>Привязка к ключевым точкам (углам/центрам/серединам рамок) поблизости — как на macOS.</summary>
    public PointD? SnapPoint(PointD near, Guid? excluding, double radius)
    {
        PointD? best = null;
        // Starting at the radius limits matches to anchors within range. Because the comparison is
        // <=, a later anchor at an equal distance wins. Returns null when no anchor is close
        // enough.
        double bestDist = radius;
        foreach (var a in Annotations)
        {
            if (a.Id == excluding) continue;
            foreach (var anchor in AnnotationGeometry.AnchorPoints(a))
            {
                double d = anchor.DistanceTo(near);
                if (d <= bestDist) { best = anchor; bestDist = d; }
            }
        }
        return best;
    }

    public void ApplyCrop(RectD rectInImage)
    {
        var full = new RectD(0, 0, ImageSize.Width, ImageSize.Height);
        var target = rectInImage.Intersection(full).Integral();
        // The rectangle is clipped to the image first. A result narrower or shorter than 4 pixels
        // is ignored, and no undo step is recorded.
        if (target.Width < 4 || target.Height < 4) return;

        var cropped = new CroppedBitmap(BaseImage, new Int32Rect((int)target.X, (int)target.Y, (int)target.Width, (int)target.Height));
        PushUndo();
        BaseImage = Frozen(cropped);
        foreach (var a in Annotations)
        {
            // Shapes keep their pixels: a crop at (100, 50) moves the point (120, 80) to (20, 30).
            // Shapes outside the crop keep coordinates that lie off the canvas.
            a.Points = a.Points.Select(p => new PointD(p.X - target.X, p.Y - target.Y)).ToList();
            // embedded raster: like on macOS the draw bounds offset too, so the image keeps
            // its position relative to the cropped canvas (app parity)
            if (a.Tool == SnapBar.Core.EditorTool.Image)
                a.ImageFrame = a.ImageFrame.OffsetBy(-target.X, -target.Y);
        }
        Notify();
    }

    /// <summary>Свободный прирост полотна в каждую сторону (px), без обязательного кропа.</summary>
    public void ExpandCanvas(double top, double left, double bottom, double right, Color? background)
    {
        // Each side is rounded and clamped at zero, so 3.6 becomes 4 and -5 becomes 0. When every
        // side is zero, nothing happens.
        double t = Math.Max(0, Math.Round(top)), l = Math.Max(0, Math.Round(left));
        double b = Math.Max(0, Math.Round(bottom)), r = Math.Max(0, Math.Round(right));
        if (t + l + b + r <= 0) return;
        int newW = (int)(ImageSize.Width + l + r), newH = (int)(ImageSize.Height + t + b);
        // A 19000-pixel width plus 1500 pixels of padding makes 20500, so the expansion is
        // rejected.
        if (newW > 20000 || newH > 20000) return;      // защита от гигантских полотен
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Without a background, the added margin stays transparent in the Pbgra32 bitmap.
            if (background is { } bg)
                dc.DrawRectangle(new SolidColorBrush(bg), null, new Rect(0, 0, newW, newH));
            dc.DrawImage(BaseImage, new Rect(l, t, ImageSize.Width, ImageSize.Height));
        }
        var rtb = new RenderTargetBitmap(newW, newH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        // The undo step is pushed only after the new bitmap is built, so rejected input leaves no
        // step.
        PushUndo();
        BaseImage = rtb;
        foreach (var a in Annotations)
        {
            // Padding of 50 on the left and 20 on top moves the point (0, 0) to (50, 20), keeping
            // shapes over the same pixels.
            a.Points = a.Points.Select(p => new PointD(p.X + l, p.Y + t)).ToList();
            if (a.Tool == SnapBar.Core.EditorTool.Image)
                a.ImageFrame = a.ImageFrame.OffsetBy(l, t);
        }
        Notify();
    }

    /// <summary>Порядок отрисовки: размытие под всем, картинки над ним, затем фигуры, текст выше всего.</summary>
    public List<Annotation> LayeredAnnotations => Annotations
        .Select((a, i) => (a, i))
        .OrderBy(x => RenderOrder(x.a.Tool)).ThenBy(x => x.i)
        .Select(x => x.a).ToList();

    /// <summary>
    /// The layer keys are blur 0, embedded images 1, other shapes 2 and text 3. ThenBy on the list
    /// index keeps insertion order within a layer.
    /// </summary>
    internal static int RenderOrder(SnapBar.Core.EditorTool tool) => tool switch
    {
        SnapBar.Core.EditorTool.Blur => 0,
        SnapBar.Core.EditorTool.Image => 1,
        SnapBar.Core.EditorTool.Text => 3,
        _ => 2
    };

    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var previous = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The current state goes to the redo stack before the restore. IsDirty becomes true even
        // when undoing back to the saved state.
        _redoStack.Add(new Snapshot(BaseImage, Annotations.Select(a => a.Clone()).ToList(), NextDotNumber));
        IsDirty = true;
        RestoreSnapshot(previous);
    }

    public void Redo()
    {
        if (_redoStack.Count == 0) return;
        var next = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _undoStack.Add(new Snapshot(BaseImage, Annotations.Select(a => a.Clone()).ToList(), NextDotNumber));
        IsDirty = true;
        RestoreSnapshot(next);
    }

    private void RestoreSnapshot(Snapshot snapshot)
    {
        BaseImage = snapshot.Image;
        // The annotations are cloned from the snapshot. Clearing the run ids makes the next
        // recolour or width change record a fresh step.
        Annotations = snapshot.Annotations.Select(a => a.Clone()).ToList();
        NextDotNumber = snapshot.NextDotNumber;
        _colorUndoId = _widthUndoId = null;
        Notify();
    }
}
