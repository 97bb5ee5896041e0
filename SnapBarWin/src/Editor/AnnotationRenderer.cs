/*
 * Draws editor annotations with WPF in two ways: composited over the base image into a frozen
 * bitmap, or straight into a caller's DrawingContext at a given scale. Render composes every
 * layered annotation, and Flatten composes a single one. Both go through Compose, which paints the
 * base image and then calls Draw for each annotation at scale 1. Draw pushes rotation and clip
 * state, hands off to a helper chosen by tool, and pops everything it pushed. InstallTextMeasurer
 * gives AnnotationGeometry a measurer that uses the same face and size as DrawText, so measured
 * and drawn text agree.
 */
using System;
using System.Collections.Generic;
using SnapBar.Core;

namespace SnapBar.Win.Editor;

/// <summary>
/// Renders annotations: as a flattened bitmap over the base image, or into a DrawingContext.
/// </summary>
public static class AnnotationRenderer
{
    /// <summary>
    /// The measurer is a shared static hook. Width is rounded up and gets 2 units of slack, and
    /// height is rounded up. For example, text measuring 40.3 by 19.2 reports 43 by 20.
    /// </summary>
    public static void InstallTextMeasurer()
    {
        AnnotationGeometry.TextMeasurer = a =>
        {
            var ft = Format(a.Text, SemiBold, a.FontSize, System.Windows.Media.Brushes.Black);
            return new SizeD(Math.Ceiling(ft.Width) + 2, Math.Ceiling(ft.Height));
        };
    }

    /// <summary>
    /// The pixels-per-dip value is fixed at 1. Font size is clamped to at least 1, so zero or
    /// negative sizes still yield valid text.
    /// </summary>
    private static System.Windows.Media.FormattedText Format(
        string text, System.Windows.Media.Typeface typeface, double size, System.Windows.Media.Brush brush) =>
        new(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            Math.Max(1, size),
            brush,
            1d);

    /// <summary>
    /// SemiBold is used for text annotations and measuring, Bold for dot and stamp labels, and
    /// Medium for stamp captions.
    /// </summary>
    private static readonly System.Windows.Media.Typeface SemiBold = new(
        new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
        System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
    private static readonly System.Windows.Media.Typeface Bold = new(
        new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
        System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
    private static readonly System.Windows.Media.Typeface Medium = new(
        new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
        System.Windows.FontWeights.Medium, System.Windows.FontStretches.Normal);

    /// <summary>The deliverable image: live annotations drawn over the base image.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Render(EditorModel model) =>
        Compose(model.LayeredAnnotations, model);

    /// <summary>A single annotation drawn over the base image.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Flatten(Annotation annotation, EditorModel model) =>
        Compose([annotation], model);

    /// <summary>
    /// Returns null when the base image has no width or height. Annotations are drawn at scale 1,
    /// so image coordinates map one to one onto bitmap pixels.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource Compose(List<Annotation> annotations, EditorModel model)
    {
        var pw = model.BaseImage.PixelWidth;
        var ph = model.BaseImage.PixelHeight;
        if (pw < 1 || ph < 1)
        {
            return null;
        }
        var visual = new System.Windows.Media.DrawingVisual();
        // Drawing content is committed to the visual when the context is disposed, so rendering to
        // the bitmap happens after this block.
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(model.BaseImage, new System.Windows.Rect(0, 0, pw, ph));
            foreach (var a in annotations)
            {
                Draw(dc, a, 1d, model);
            }
        }
        // The deliverable stays at the base image's pixel size.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(pw, ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        // At 96 DPI one WPF unit is one pixel, so the base image drawn at (0,0,pw,ph) fills the
        // bitmap exactly. Freezing makes the result immutable.
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Draws one annotation in image coordinates, scaled by <paramref name="scale"/>.
    /// </summary>
    public static void Draw(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale, EditorModel model)
    {
        // Counts transforms and clips pushed on dc, so the finally block pops exactly that many,
        // even after an early return from the Blur or Image case.
        var pushed = 0;
        if (annotation.Rotation != 0)
        {
            var b = AnnotationGeometry.Bounds(annotation);
            // Rotation is stored in radians, while RotateTransform takes degrees and is centred on
            // the scaled bounds. For example, a rotation of π/2 becomes 90°.
            dc.PushTransform(new System.Windows.Media.RotateTransform(
                annotation.Rotation * 180 / Math.PI, b.MidX * scale, b.MidY * scale));
            pushed++;
        }
        try
        {
            switch (annotation.Tool)
            {
                case EditorTool.Blur:
                {
                    // Draws the entire pre-blurred image at scaled image size, clipped to the
                    // annotation's scaled rectangle, so only that region appears blurred. Nothing
                    // is drawn without a blurred source or when the rectangle is under 1 unit wide
                    // or tall.
                    var source = model.BlurredImage;
                    var rect = annotation.Rect;
                    if (source == null || rect.Width < 1)
                    {
                        return;
                    }
                    if (rect.Height < 1)
                    {
                        return;
                    }
                    dc.PushClip(new System.Windows.Media.RectangleGeometry(
                        WpfGeometry.ToWpf(AnnotationGeometry.ScaledRect(annotation, scale))));
                    pushed++;
                    dc.DrawImage(source, new System.Windows.Rect(0, 0, model.ImageSize.Width * scale, model.ImageSize.Height * scale));
                    break;
                }
                case EditorTool.Image:
                {
                    // With no decodable image, or fewer than 3 outline points, nothing is drawn.
                    // Otherwise the image fills ImageFrame, clipped to the annotation's closed
                    // path.
                    var cached = DecodedImage(annotation);
                    if (cached == null)
                    {
                        break;
                    }
                    if (annotation.Points.Count < 3)
                    {
                        return;
                    }
                    dc.PushClip(WpfGeometry.ToGeometry(AnnotationGeometry.Path(annotation, scale), true));
                    pushed++;
                    var frame = annotation.ImageFrame;
                    dc.DrawImage(cached, new System.Windows.Rect(frame.X * scale, frame.Y * scale, frame.Width * scale, frame.Height * scale));
                    break;
                }
                // Dot and Check share the dot drawing, which draws nothing when the annotation has
                // no text.
                case EditorTool.Dot:
                case EditorTool.Check:
                    DrawDot(dc, annotation, scale);
                    break;
                // NumberCircle stamps reuse the dot drawing and other stamps draw a glyph. Both
                // kinds then get the optional caption.
                case EditorTool.Stamp:
                    if (annotation.Stamp == StampType.NumberCircle)
                    {
                        DrawDot(dc, annotation, scale);
                    }
                    else
                    {
                        DrawStampGlyph(dc, annotation, scale);
                    }
                    DrawStampCaption(dc, annotation, scale);
                    break;
                case EditorTool.Text:
                    DrawText(dc, annotation, scale);
                    break;
                // Select and Crop have nothing to draw.
                case EditorTool.Select:
                    break;
                case EditorTool.Crop:
                    break;
                // Every remaining tool is drawn as a stroke or shape.
                default:
                    DrawStrokeShape(dc, annotation, scale);
                    break;
            }
        }
        finally
        {
            for (var i = 0; i < pushed; i++)
            {
                dc.Pop();
            }
        }
    }

    /// <summary>
    /// Filled rectangles, ellipses and polygons are painted as a solid fill with no outline, and
    /// every other case is stroked. The highlighter pen uses half opacity. Cap style depends on
    /// UsesButtCap, and joins are always round. Arrows also get a filled head in the full-opacity
    /// colour.
    /// </summary>
    private static void DrawStrokeShape(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale)
    {
        var color = WpfGeometry.BrushFromHex(annotation.ColorHex, 1);
        var geometry = WpfGeometry.ToGeometry(AnnotationGeometry.Path(annotation, scale), annotation.Filled);
        var isShape = annotation.Tool is EditorTool.Rectangle or EditorTool.Ellipse or EditorTool.Polygon;
        if (annotation.Filled && isShape)
        {
            dc.DrawGeometry(WpfGeometry.BrushFromHex(annotation.ColorHex, 1), null, geometry);
            return;
        }
        var pen = new System.Windows.Media.Pen(
            annotation.Tool == EditorTool.Highlighter ? WpfGeometry.BrushFromHex(annotation.ColorHex, 0.5) : color,
            AnnotationGeometry.StrokeWidth(annotation, scale))
        {
            StartLineCap = AnnotationGeometry.UsesButtCap(annotation)
                ? System.Windows.Media.PenLineCap.Flat : System.Windows.Media.PenLineCap.Round,
            EndLineCap = AnnotationGeometry.UsesButtCap(annotation)
                ? System.Windows.Media.PenLineCap.Flat : System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);
        if (annotation.Tool == EditorTool.Arrow)
        {
            dc.DrawGeometry(color, null, WpfGeometry.ToGeometry(AnnotationGeometry.ArrowHead(annotation, scale), true));
        }
    }

    /// <summary>
    /// The glyph is built from the scaled centre and dot radius. Its Fill paths are filled, its
    /// Stroke paths are drawn with a round-capped pen of the glyph's line width, and any label is
    /// centred on LabelCenter.
    /// </summary>
    private static void DrawStampGlyph(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale)
    {
        var glyph = StampGlyphs.Glyph(
            annotation.Stamp,
            new PointD(annotation.Start.X * scale, annotation.Start.Y * scale),
            AnnotationGeometry.DotRadius(annotation) * scale);
        var brush = WpfGeometry.BrushFromHex(annotation.ColorHex, 1);
        foreach (var path in glyph.Fill)
        {
            dc.DrawGeometry(brush, null, WpfGeometry.ToGeometry(path, true));
        }
        var pen = new System.Windows.Media.Pen(brush, glyph.LineWidth)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        pen.Freeze();
        foreach (var path in glyph.Stroke)
        {
            dc.DrawGeometry(null, pen, WpfGeometry.ToGeometry(path, false));
        }
        if (!string.IsNullOrEmpty(glyph.Label))
        {
            // Centres the label by subtracting half its measured width and height from the label
            // centre.
            var ft = Format(glyph.Label, Bold, glyph.LabelSize, brush);
            dc.DrawText(ft, new System.Windows.Point(
                glyph.LabelCenter.X - ft.Width / 2, glyph.LabelCenter.Y - ft.Height / 2));
        }
    }

    /// <summary>
    /// Only stamps with ShowName get a caption. The stamp's title is centred horizontally, with its
    /// top 3 units below the scaled badge radius. Font size is 42% of the scaled dot radius, with a
    /// minimum of 8; a radius of 30 gives 12.6.
    /// </summary>
    private static void DrawStampCaption(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale)
    {
        if (annotation.Tool != EditorTool.Stamp || !annotation.ShowName)
        {
            return;
        }
        var badge = AnnotationGeometry.BadgeRadius(annotation) * scale;
        var center = new System.Windows.Point(annotation.Start.X * scale, annotation.Start.Y * scale);
        var size = Math.Max(8, AnnotationGeometry.DotRadius(annotation) * scale * 0.42);
        var brush = WpfGeometry.BrushFromHex(annotation.ColorHex, 1);
        var ft = Format(annotation.Stamp.Title(), Medium, size, brush);
        dc.DrawText(ft, new System.Windows.Point(center.X - ft.Width / 2, center.Y + badge + 3));
    }

    private static void DrawDot(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale)
    {
        if (string.IsNullOrEmpty(annotation.Text))
        {
            return;
        }
        var center = new System.Windows.Point(annotation.Start.X * scale, annotation.Start.Y * scale);
        var radius = AnnotationGeometry.DotRadius(annotation) * scale;
        var brush = WpfGeometry.BrushFromHex(annotation.ColorHex, 1);
        var outside = annotation.LabelOutside;
        // An outside label uses 1.2 times the radius (minimum 9), and an inside label 1.1 times
        // (minimum 8); radius 10 inside gives 11. Text uses the annotation colour when hollow or
        // outside, and white on a filled dot.
        var fontSize = outside ? Math.Max(9, radius * 1.2) : Math.Max(8, radius * 1.1);
        var ft = Format(annotation.Text, Bold, fontSize, annotation.Hollow || outside ? brush : System.Windows.Media.Brushes.White);
        if (annotation.Hollow)
        {
            // The ring width is 18% of the radius, never below 1.5.
            var pen = new System.Windows.Media.Pen(brush, Math.Max(1.5, radius * 0.18));
            pen.Freeze();
            dc.DrawEllipse(null, pen, center, radius, radius);
        }
        else
        {
            dc.DrawEllipse(brush, null, center, radius, radius);
        }
        // An outside label sits above the circle, its bottom 3 units above the top edge. An inside
        // label is centred on the dot.
        var textPoint = outside
            ? new System.Windows.Point(center.X - ft.Width / 2, center.Y - radius - 3 - ft.Height)
            : new System.Windows.Point(center.X - ft.Width / 2, center.Y - ft.Height / 2);
        dc.DrawText(ft, textPoint);
    }

    private static void DrawText(System.Windows.Media.DrawingContext dc, Annotation annotation, double scale)
    {
        if (string.IsNullOrEmpty(annotation.Text))
        {
            return;
        }
        // The font size scales with the view, and the text's top-left corner sits at the scaled
        // Start point.
        var ft = Format(annotation.Text, SemiBold, annotation.FontSize * scale, WpfGeometry.BrushFromHex(annotation.ColorHex, 1));
        dc.DrawText(ft, new System.Windows.Point(annotation.Start.X * scale, annotation.Start.Y * scale));
    }

    /// <summary>
    /// Returns the cached bitmap when ImageCache already holds one. Otherwise it decodes ImagePng
    /// once and stores the result for later calls. It returns null when there is no PNG data.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource DecodedImage(Annotation annotation)
    {
        if (annotation.ImageCache is System.Windows.Media.Imaging.BitmapSource cached)
        {
            return cached;
        }
        if (annotation.ImagePng == null)
        {
            return null;
        }
        var decoded = ImageUtils.FromPngData(annotation.ImagePng);
        annotation.ImageCache = decoded;
        return decoded;
    }
}
