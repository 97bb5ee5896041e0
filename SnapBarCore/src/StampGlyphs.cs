/*
 * Builds the vector outline for each stamp kind. Glyph switches on the StampType and fills a new
 * StampGlyph with stroked paths, filled paths and, for some kinds, a text label. Every coordinate
 * is written in a unit space of about -1 to 1 around the centre c, with y growing downward. The
 * local helpers P and R map that space to absolute points and rectangles scaled by r. BellMouth
 * receives P as a delegate so the siren's horn follows the same mapping. Nothing is shared between
 * calls, and NumberCircle or any unlisted value returns a glyph with no paths added.
 */
namespace SnapBar.Core;

/// <summary>
/// The outlines for every <see cref="StampType"/>: <see cref="StampGlyph"/>s drawn in unit space around a centre and
/// scaled by a half-extent, with stroked paths, filled paths and an optional text label.
/// </summary>
public static class StampGlyphs
{
    /// <summary>Build the glyph for <paramref name="type"/> at center <paramref name="c"/>, bounding-box half-extent
    /// <paramref name="r"/>. The number circle returns an <i>empty</i> glyph.</summary>
    public static StampGlyph Glyph(StampType type, PointD c, double r)
    {
        // The default stroke is 14% of r with a floor of 1.5, so small stamps stay visible: r = 20
        // gives 2.8, while r = 8 gives 1.12, which is raised to 1.5. Individual cases may replace
        // it.
        var g = new StampGlyph { LineWidth = Math.Max(1.5, r * 0.14) };
        // P: a unit-space point → absolute.
        PointD P(double x, double y) => new(c.X + x * r, c.Y + y * r);
        // R takes two opposite corners in unit space and returns an absolute rectangle as origin
        // plus width and height, so x1 > x0 and y1 > y0 give a positive size. For example, c =
        // (100, 50), r = 10 and R(-1, -1, 1, 1) give (90, 40, 20, 20).
        RectD R(double x0, double y0, double x1, double y1) => new(c.X + x0 * r, c.Y + y0 * r, (x1 - x0) * r, (y1 - y0) * r);
        switch (type)
        {
            case StampType.CheckMark:
                // The bare tick is drawn heavier than the default, at 22% of r with a floor of 2.
                // For r = 20 that is 4.4.
                g.LineWidth = Math.Max(2, r * 0.22);
                // The path is a three-point polyline: a short stroke down to the low point at y =
                // 0.75, then a long stroke up to the right.
                var k = new SketchPath(); k.Move(P(-0.85, 0.10)); k.Line(P(-0.20, 0.75)); k.Line(P(0.90, -0.65)); g.Stroke.Add(k);
                break;
            case StampType.CheckBox:
                g.Stroke.Add(SketchPath.RoundedRect(R(-0.90, -0.90, 0.90, 0.90), r * 0.18));
                // This tick is smaller than the bare CheckMark so it fits inside the rounded box.
                // CheckCircle reuses the same points.
                var t = new SketchPath(); t.Move(P(-0.50, 0.05)); t.Line(P(-0.12, 0.45)); t.Line(P(0.55, -0.40)); g.Stroke.Add(t);
                break;
            case StampType.CheckCircle:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                var v = new SketchPath(); v.Move(P(-0.50, 0.05)); v.Line(P(-0.12, 0.45)); v.Line(P(0.55, -0.40)); g.Stroke.Add(v);
                break;
            case StampType.CircleSlash:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                // 0.71 is close to 1/√2, so the slash runs from the ring's upper-left edge to its
                // lower-right edge at 45 degrees.
                var sl = new SketchPath(); sl.Move(P(-0.71, -0.71)); sl.Line(P(0.71, 0.71)); g.Stroke.Add(sl);
                break;
            case StampType.CameraBox:
                // The body spans x from -1.10 to 0.20, so this glyph reaches slightly past the
                // left side of the r box. The trapezoid lens then flares from the body's right
                // edge out to x = 1.
                g.Stroke.Add(SketchPath.Rect(R(-1.10, -0.50, 0.20, 0.50)));
                var cb = new SketchPath(); cb.Move(P(0.20, -0.30)); cb.Line(P(1.00, -0.55)); cb.Line(P(1.00, 0.55)); cb.Line(P(0.20, 0.30)); cb.Close(); g.Stroke.Add(cb);
                break;
            case StampType.Camera360:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                g.Fill.Add(SketchPath.Ellipse(R(-0.22, -0.22, 0.22, 0.22)));
                // The loop steps by 90 degrees from 45 degrees, giving four diagonal rays at π/4,
                // 3π/4, 5π/4 and 7π/4. The next step, 9π/4, ends the loop.
                for (var a = Math.PI / 4; a < 2 * Math.PI; a += Math.PI / 2)
                {
                    // Each ray runs from radius 0.35 to 0.95. This leaves a gap around the filled
                    // centre dot, which has radius 0.22, and stops short of the outer ring.
                    var ray = new SketchPath(); ray.Move(P(0.35 * Math.Cos(a), 0.35 * Math.Sin(a))); ray.Line(P(0.95 * Math.Cos(a), 0.95 * Math.Sin(a))); g.Stroke.Add(ray);
                }
                break;
            case StampType.Button:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                g.Fill.Add(SketchPath.Ellipse(R(-0.45, -0.45, 0.45, 0.45)));
                break;
            case StampType.DoorContact:
                // The left leaf is filled and the right leaf is only outlined. The two are
                // separated by a 0.2 gap around x = 0.
                g.Fill.Add(SketchPath.Rect(R(-0.55, -0.80, -0.10, 0.80)));
                g.Stroke.Add(SketchPath.Rect(R(0.10, -0.80, 0.55, 0.80)));
                break;

            // ----------------------------- SECURITY -----------------------------
            case StampType.MotionDetector:
            {
                // The cone's apex sits at the lower-left corner. Rays and arcs are measured from
                // this point rather than from c, so they are built directly from r instead of
                // through P.
                var o = P(-0.9, 0.9);
                // With y downward, -15 and -75 degrees point up and to the right. Both rays are
                // 1.9r long, which is just beyond the outermost arc at 1.8r.
                var v0 = new SketchPath(); v0.Move(o); v0.Line(new PointD(o.X + 1.9 * r * Math.Cos(-15 * Math.PI / 180), o.Y + 1.9 * r * Math.Sin(-15 * Math.PI / 180)));
                var v1 = new SketchPath(); v1.Move(o); v1.Line(new PointD(o.X + 1.9 * r * Math.Cos(-75 * Math.PI / 180), o.Y + 1.9 * r * Math.Sin(-75 * Math.PI / 180)));
                g.Stroke.Add(v0); g.Stroke.Add(v1);
                foreach (var f in new[] { 0.7, 1.25, 1.8 })
                {
                    // The arcs use the same -75 to -15 degree pair as the two rays, so each one
                    // spans the cone between them.
                    var arc = new SketchPath(); arc.Arc(o, f * r, -75, -15); g.Stroke.Add(arc);
                }
                break;
            }
            case StampType.AccessReader:
                g.Stroke.Add(SketchPath.RoundedRect(R(-0.95, -0.9, 0.05, 0.9), r * 0.15));
                foreach (var f in new[] { 0.35, 0.60, 0.85 })
                {
                    // The waves are centred on the card body's right edge at x = 0.05 and spread
                    // over -55 to 55 degrees. Their radii are 0.35, 0.60 and 0.85.
                    var arc = new SketchPath(); arc.Arc(P(0.05, 0), f * r, -55, 55); g.Stroke.Add(arc);
                }
                break;
            case StampType.AccessDoor:
            {
                var ground = new SketchPath(); ground.Move(P(-1, 0.9)); ground.Line(P(1, 0.9)); g.Stroke.Add(ground);
                var wall = new SketchPath(); wall.Move(P(-0.9, 0.9)); wall.Line(P(-0.9, -0.9)); g.Stroke.Add(wall);
                // The swing arc has the same 1.8 radius as the wall's height, measured from the
                // hinge at the wall's foot. It therefore joins the top of the wall to the floor
                // line at x = 0.9.
                var arc = new SketchPath(); arc.Arc(P(-0.9, 0.9), 1.8 * r, -90, 0); g.Stroke.Add(arc);
                break;
            }
            case StampType.Maglock:
                g.Stroke.Add(SketchPath.Rect(R(-1.0, -0.45, 1.0, 0.10)));
                // The filled armature plate sits below the magnet bar, with a 0.15 gap between y =
                // 0.10 and y = 0.25.
                g.Fill.Add(SketchPath.Rect(R(-0.6, 0.25, 0.6, 0.55)));
                g.Label = "ML"; g.LabelSize = r * 0.42; g.LabelCenter = P(0, -0.175);  // bar midline (y = -0.175)
                break;
            case StampType.Strike:
                g.Stroke.Add(SketchPath.Rect(R(-0.55, -0.9, 0.55, 0.9)));
                // LabelSize is always r times a per-stamp factor, so the text scales with the
                // stamp. Longer labels get smaller factors to fit their boxes.
                g.Label = "S"; g.LabelSize = r * 0.8; g.LabelCenter = c;
                break;
            case StampType.RimStrike:
                g.Stroke.Add(SketchPath.Rect(R(-0.62, -0.9, 0.62, 0.9)));
                g.Label = "RS"; g.LabelSize = r * 0.52; g.LabelCenter = c;
                break;
            case StampType.GlassBreak:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                g.Label = "GB"; g.LabelSize = r * 0.62; g.LabelCenter = c;
                break;
            case StampType.Keypad:
                g.Stroke.Add(SketchPath.RoundedRect(R(-0.75, -0.95, 0.75, 0.95), r * 0.12));
                for (var row = 0; row < 4; row++)
                for (var col = 0; col < 3; col++)
                {
                    // This places three columns at x = -0.42, 0 and 0.42 and four rows at y =
                    // -0.62, -0.20, 0.22 and 0.64. With a dot radius of 0.09, all twelve dots fall
                    // inside the 0.75 × 0.95 body.
                    var cx = -0.42 + col * 0.42; var cy = -0.62 + row * 0.42;
                    g.Fill.Add(SketchPath.Ellipse(R(cx - 0.09, cy - 0.09, cx + 0.09, cy + 0.09)));
                }
                break;
            case StampType.Siren:
            {
                g.Stroke.Add(SketchPath.Rect(R(-0.95, -0.35, -0.50, 0.35)));
                // The horn starts at the box's right edge, x = -0.50, with the box's own
                // half-height of 0.35. Its narrow end therefore meets the box flush.
                g.Stroke.Add(BellMouth(P, r));
                foreach (var f in new[] { 0.35, 0.62 })
                {
                    // The sound waves are centred at x = 0.35. Radii 0.35 and 0.62 put their outer
                    // points at about x = 0.70 and x = 0.97.
                    var arc = new SketchPath(); arc.Arc(P(0.35, 0), f * r, -50, 50); g.Stroke.Add(arc);
                }
                break;
            }
            case StampType.PanicButton:
                g.Stroke.Add(SketchPath.Rect(R(-0.85, -0.85, 0.85, 0.85)));
                g.Fill.Add(SketchPath.Ellipse(R(-0.4, -0.4, 0.4, 0.4)));
                break;
            case StampType.AlarmPanel:
                g.Stroke.Add(SketchPath.Rect(R(-0.95, -0.75, 0.95, 0.75)));
                g.Label = "AP"; g.LabelSize = r * 0.58; g.LabelCenter = c;
                break;
            case StampType.BeamSensor:
                g.Stroke.Add(SketchPath.Rect(R(-1.0, -0.3, -0.6, 0.3)));
                g.Stroke.Add(SketchPath.Rect(R(0.6, -0.3, 1.0, 0.3)));
                // Three dashes of length 0.22 stand for the beam. They sit between the emitter,
                // which ends at x = -0.6, and the receiver, which starts at x = 0.6.
                foreach (var (x0, x1) in new[] { (-0.5, -0.28), (-0.11, 0.11), (0.28, 0.5) })
                {
                    var bm = new SketchPath(); bm.Move(P(x0, 0)); bm.Line(P(x1, 0)); g.Stroke.Add(bm);
                }
                break;
            case StampType.Rex:
            {
                var o = P(-0.85, 0.55);
                foreach (var a in new[] { -20, -70 })                                            // two radius lines at o
                {
                    // The angles are in degrees and are converted inline. Each line is 1.5r long
                    // from the origin o, past the larger arc at 1.1r.
                    var line = new SketchPath(); line.Move(o); line.Line(new PointD(o.X + 1.5 * r * Math.Cos(a * Math.PI / 180), o.Y + 1.5 * r * Math.Sin(a * Math.PI / 180))); g.Stroke.Add(line);
                }
                foreach (var f in new[] { 0.6, 1.1 })
                {
                    var arc = new SketchPath(); arc.Arc(o, f * r, -70, -20); g.Stroke.Add(arc);
                }
                g.Label = "REX"; g.LabelSize = r * 0.38; g.LabelCenter = P(-0.1, 0.85);    // text under the sensor
                break;
            }
            case StampType.Biometric:
                g.Stroke.Add(SketchPath.Ellipse(R(-0.6, -0.85, 0.6, 0.85)));
                g.Stroke.Add(SketchPath.Ellipse(R(-0.4, -0.57, 0.4, 0.57)));
                g.Stroke.Add(SketchPath.Ellipse(R(-0.2, -0.29, 0.2, 0.29)));
                g.Fill.Add(SketchPath.Ellipse(R(-0.07, -0.10, 0.07, 0.10)));
                break;
            case StampType.Intercom:
                g.Stroke.Add(SketchPath.RoundedRect(R(-0.75, -0.95, 0.75, 0.95), r * 0.15));
                g.Fill.Add(SketchPath.Ellipse(R(-0.30, -0.65, 0.30, -0.05)));
                foreach (var y in new[] { 0.35, 0.55, 0.75 })
                {
                    var bm = new SketchPath(); bm.Move(P(-0.45, y)); bm.Line(P(0.45, y)); g.Stroke.Add(bm);
                }
                break;
            case StampType.Turnstile:
                g.Fill.Add(SketchPath.Ellipse(R(-0.18, -0.18, 0.18, 0.18)));
                foreach (var a in new[] { -Math.PI / 2, Math.PI / 6, 5 * Math.PI / 6 }) // 3 arms, evenly spaced
                {
                    // The arms start at radius 0.18, the hub's own radius, so they meet the hub's
                    // edge. They are spaced 120 degrees apart, at -90, 30 and 150 degrees.
                    var arm = new SketchPath(); arm.Move(P(0.18 * Math.Cos(a), 0.18 * Math.Sin(a))); arm.Line(P(0.95 * Math.Cos(a), 0.95 * Math.Sin(a))); g.Stroke.Add(arm);
                }
                break;
            case StampType.Ept:
                g.Stroke.Add(SketchPath.Rect(R(-0.35, -0.95, 0.35, 0.95)));
                g.Label = "EPT"; g.LabelSize = r * 0.28; g.LabelCenter = c;
                break;

            // ------------------------------- CAMERAS ------------------------------
            case StampType.CameraDome:
            {
                var ceil = new SketchPath(); ceil.Move(P(-1, -0.55)); ceil.Line(P(1, -0.55)); g.Stroke.Add(ceil);
                // The dome is a half circle of radius 0.75 centred on the ceiling line. The lens
                // dot sits between y = -0.30 and y = -0.02, below that line.
                var dome = new SketchPath(); dome.Arc(P(0, -0.55), 0.75 * r, 0, 180); g.Stroke.Add(dome);
                g.Fill.Add(SketchPath.Ellipse(R(-0.14, -0.30, 0.14, -0.02)));
                break;
            }
            case StampType.CameraPTZ:
                g.Stroke.Add(SketchPath.Ellipse(R(-0.55, -0.55, 0.55, 0.55)));
                g.Fill.Add(SketchPath.Ellipse(R(-0.12, -0.12, 0.12, 0.12)));
                foreach (var (dx, dy) in new[] { (0.0, -1.0), (0.0, 1.0), (-1.0, 0.0), (1.0, 0.0) })
                {
                    // Each stub runs from 0.6 to 0.82, just past the ring at 0.55, and ends inside
                    // the arrowhead's base at 0.8.
                    var seg = new SketchPath(); seg.Move(P(dx * 0.6, dy * 0.6)); seg.Line(P(dx * 0.82, dy * 0.82)); g.Stroke.Add(seg);
                    // the direction arrowhead: a thin triangle at (dx,dy)
                    var ah = new SketchPath(); ah.Move(P(dx * 1.05, dy * 1.05)); ah.Line(P(dx * 0.8 + dy * 0.14, dy * 0.8 + dx * 0.14));
                    // Swapping dx and dy gives a perpendicular only for axis-aligned directions.
                    // This works for the four entries above because one component is always zero.
                    // For (1, 0), the base corners are (0.8, 0.14) and (0.8, -0.14), with the tip
                    // at 1.05, just outside r.
                    ah.Line(P(dx * 0.8 - dy * 0.14, dy * 0.8 - dx * 0.14)); ah.Close();
                    g.Fill.Add(ah);
                }
                break;
            case StampType.CameraBullet:
            {
                g.Stroke.Add(SketchPath.Rect(R(-0.95, -0.30, 0.30, 0.30)));
                // The lens ellipse begins at the body's right edge, x = 0.30, with the same ±0.30
                // height.
                g.Stroke.Add(SketchPath.Ellipse(R(0.30, -0.30, 0.75, 0.30)));
                var mount = new SketchPath(); mount.Move(P(-0.5, 0.30)); mount.Line(P(-0.5, 0.75)); g.Stroke.Add(mount);
                var foot = new SketchPath(); foot.Move(P(-0.8, 0.75)); foot.Line(P(-0.2, 0.75)); g.Stroke.Add(foot);
                break;
            }
            case StampType.CameraThermal:
            {
                g.Stroke.Add(SketchPath.Rect(R(-1.05, -0.50, 0.25, 0.50)));
                var th = new SketchPath(); th.Move(P(0.25, -0.30)); th.Line(P(1.0, -0.55)); th.Line(P(1.0, 0.55)); th.Line(P(0.25, 0.30)); th.Close(); g.Stroke.Add(th);
                // The label sits at the body's horizontal middle, the midpoint of -1.05 and 0.25,
                // which is -0.4.
                g.Label = "T"; g.LabelSize = r * 0.55; g.LabelCenter = P(-0.4, 0);                     // body center
                break;
            }

            // -------------------------------- FIRE --------------------------------
            case StampType.SmokeDetector:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                g.Label = "S"; g.LabelSize = r * 0.95; g.LabelCenter = c;
                break;
            case StampType.HeatDetector:
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                g.Label = "H"; g.LabelSize = r * 0.95; g.LabelCenter = c;
                break;
            case StampType.PullStation:
                g.Stroke.Add(SketchPath.Rect(R(-0.8, -0.8, 0.8, 0.8)));
                g.Fill.Add(SketchPath.Rect(R(-0.45, -0.10, 0.45, 0.14)));
                // The bar spans y from -0.10 to 0.14. A label at -0.45 falls between the box top
                // at -0.8 and the bar.
                g.Label = "F"; g.LabelSize = r * 0.42; g.LabelCenter = P(0, -0.45);                       // above the bar
                break;
            case StampType.HornStrobe:
            {
                g.Fill.Add(SketchPath.Ellipse(R(-0.25, -0.25, 0.25, 0.25)));
                for (var i = 0; i < 8; i++)
                {
                    var a = i * Math.PI / 4;
                    // Eight rays are spaced 45 degrees apart and run from radius 0.42 to 0.9. This
                    // leaves a ring of space around the filled dot of radius 0.25.
                    var ray = new SketchPath(); ray.Move(P(0.42 * Math.Cos(a), 0.42 * Math.Sin(a))); ray.Line(P(0.9 * Math.Cos(a), 0.9 * Math.Sin(a))); g.Stroke.Add(ray);
                }
                break;
            }
            case StampType.Facp:
                g.Stroke.Add(SketchPath.Rect(R(-1.0, -0.7, 1.0, 0.7)));
                g.Label = "FACP"; g.LabelSize = r * 0.38; g.LabelCenter = c;
                break;
            case StampType.Sprinkler:
            {
                g.Stroke.Add(SketchPath.Ellipse(R(-0.5, -0.5, 0.5, 0.5)));
                // Both crosshair lines span the full -1 to 1 width, passing through and past the
                // circle of radius 0.5.
                var h1 = new SketchPath(); h1.Move(P(-1, 0)); h1.Line(P(1, 0)); g.Stroke.Add(h1);
                var h2 = new SketchPath(); h2.Move(P(0, -1)); h2.Line(P(0, 1)); g.Stroke.Add(h2);
                break;
            }
            case StampType.FireExtinguisher:
            {
                g.Stroke.Add(SketchPath.RoundedRect(R(-0.4, -0.35, 0.4, 0.95), r * 0.18));
                var neck = new SketchPath(); neck.Move(P(0, -0.35)); neck.Line(P(0, -0.6)); g.Stroke.Add(neck);
                // The hose continues from the neck's top at y = -0.6 and runs diagonally up to the
                // left.
                var hose = new SketchPath(); hose.Move(P(0, -0.6)); hose.Line(P(-0.55, -0.85)); g.Stroke.Add(hose);
                g.Label = "FE"; g.LabelSize = r * 0.38; g.LabelCenter = P(0, 0.3);                  // below the neck join
                break;
            }

            // ------------------------------- NETWORK ------------------------------
            case StampType.Rack:
                g.Stroke.Add(SketchPath.Rect(R(-0.7, -1.0, 0.7, 1.0)));
                // Three dividers split the rack body from y = -1 to 1 into four equal units.
                foreach (var y in new[] { -0.5, 0.0, 0.5 })
                {
                    var bm = new SketchPath(); bm.Move(P(-0.7, y)); bm.Line(P(0.7, y)); g.Stroke.Add(bm);
                }
                break;
            case StampType.NetworkSwitch:
            {
                g.Stroke.Add(SketchPath.Rect(R(-1.0, -0.5, 1.0, 0.5)));
                var o1 = new SketchPath(); o1.Move(P(-0.6, -0.18)); o1.Line(P(0.4, -0.18)); g.Stroke.Add(o1);
                // The top line points right, with its arrow tip at 0.65 and base at 0.38. The
                // bottom line mirrors it pointing left, so the two arrows run in opposite
                // directions.
                var a1 = new SketchPath(); a1.Move(P(0.65, -0.18)); a1.Line(P(0.38, -0.32)); a1.Line(P(0.38, -0.04)); a1.Close(); g.Fill.Add(a1);
                var i2 = new SketchPath(); i2.Move(P(0.6, 0.18)); i2.Line(P(-0.4, 0.18)); g.Stroke.Add(i2);
                var a2 = new SketchPath(); a2.Move(P(-0.65, 0.18)); a2.Line(P(-0.38, 0.04)); a2.Line(P(-0.38, 0.32)); a2.Close(); g.Fill.Add(a2);
                break;
            }
            case StampType.Router:
            {
                g.Stroke.Add(SketchPath.Ellipse(R(-1, -1, 1, 1)));
                foreach (var a in new[] { Math.PI / 4, 3 * Math.PI / 4, 5 * Math.PI / 4, 7 * Math.PI / 4 })
                {
                    var dx = Math.Cos(a); var dy = Math.Sin(a);
                    var ln = new SketchPath(); ln.Move(P(dx * 0.15, dy * 0.15)); ln.Line(P(dx * 0.55, dy * 0.55)); g.Stroke.Add(ln);
                    // arrowhead at the arm's tip, pointing outward
                    var ah = new SketchPath(); ah.Move(P(dx * 0.80, dy * 0.80)); ah.Line(P(dx * 0.50 + dy * 0.14, dy * 0.50 - dx * 0.14));
                    ah.Line(P(dx * 0.50 - dy * 0.14, dy * 0.50 + dx * 0.14)); ah.Close();
                    g.Fill.Add(ah);
                }
                break;
            }
            case StampType.Wap:
                // The dot and both arcs share the centre (0, 0.3). With y downward, -135 to -45
                // degrees fans the arcs upward above the dot.
                g.Fill.Add(SketchPath.Ellipse(R(-0.16, 0.14, 0.16, 0.46)));
                foreach (var f in new[] { 0.5, 0.85 })
                {
                    var arc = new SketchPath(); arc.Arc(P(0, 0.3), f * r, -135, -45); g.Stroke.Add(arc);
                }
                break;
            case StampType.Server:
            {
                g.Stroke.Add(SketchPath.Rect(R(-0.7, -1.0, 0.7, 1.0)));
                // Dividers at ±0.33 split the body into three bays. The LEDs below are centred at
                // y = -0.66, 0 and 0.66 so each one sits inside a bay.
                foreach (var y in new[] { -0.33, 0.33 })
                {
                    var bm = new SketchPath(); bm.Move(P(-0.7, y)); bm.Line(P(0.7, y)); g.Stroke.Add(bm);
                }
                foreach (var y in new[] { -0.66, 0.0, 0.66 })
                {
                    g.Fill.Add(SketchPath.Ellipse(R(-0.52, y - 0.07, -0.38, y + 0.07)));
                }
                break;
            }
            case StampType.Workstation:
            {
                g.Stroke.Add(SketchPath.Rect(R(-0.8, -0.85, 0.8, 0.15)));
                // The stand drops from the screen's bottom edge at y = 0.15 to the foot line at y
                // = 0.45.
                var st = new SketchPath(); st.Move(P(0, 0.15)); st.Line(P(0, 0.45)); g.Stroke.Add(st);
                var fs = new SketchPath(); fs.Move(P(-0.4, 0.45)); fs.Line(P(0.4, 0.45)); g.Stroke.Add(fs);
                break;
            }
            case StampType.DataOutlet:
            {
                // The triangle's apex points up, at y = -0.75, over a base at y = 0.65.
                var tri = new SketchPath(); tri.Move(P(0, -0.75)); tri.Line(P(0.85, 0.65)); tri.Line(P(-0.85, 0.65)); tri.Close(); g.Stroke.Add(tri);
                break;
            }
            case StampType.Nvr:
                g.Stroke.Add(SketchPath.Rect(R(-1.0, -0.55, 1.0, 0.55)));
                // A small round display on the right.
                g.Stroke.Add(SketchPath.Ellipse(R(0.35, -0.25, 0.85, 0.25)));
                // The label is shifted left to x = -0.35 so it clears the round display, which
                // spans x from 0.35 to 0.85.
                g.Label = "NVR"; g.LabelSize = r * 0.32; g.LabelCenter = P(-0.35, 0);
                break;
            case StampType.Ups:
                g.Stroke.Add(SketchPath.Rect(R(-0.95, -0.65, 0.95, 0.65)));
                g.Label = "UPS"; g.LabelSize = r * 0.45; g.LabelCenter = c;
                break;

            // The numbered dot gets no outline here. This default also catches any StampType value
            // with no case, such as an out-of-range cast, and returns only the default line width.
            case StampType.NumberCircle:
            default:
                break;     // nothing to draw
        }
        return g;
    }

    // A siren's horn: a flared outline out of the box.
    private static SketchPath BellMouth(Func<double, double, PointD> P, double r)
    {
        // The horn is a closed quadrilateral. It is ±0.35 tall at x = -0.50 and flares to ±0.70 at
        // x = 0.20. All points go through the caller's P, so the horn follows the same centre and
        // scale as the rest of the glyph.
        var out_ = new SketchPath();
        out_.Move(P(-0.50, -0.35)); out_.Line(P(0.20, -0.70)); out_.Line(P(0.20, 0.70)); out_.Line(P(-0.50, 0.35)); out_.Close();
        return out_;
    }
}
