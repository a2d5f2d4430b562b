/*
 * Draws small line icons by name onto any Graphics surface. Draw maps a 24×24 design grid onto the
 * target rectangle with a transform, so every shape below uses fixed coordinates from 0 to 24. It
 * restores the caller's graphics state afterwards. DrawGlow builds a soft halo by calling Draw
 * three times with growing size and falling opacity.
 */
using System;
using System.Drawing;

static class UiGlyph
{
    /// <summary>
    /// Draws from the largest, faintest layer inward so the full-colour glyph ends on top. For
    /// 40-pixel bounds, the passes are 46 pixels at alpha 40, 42 pixels at alpha 75, then 40 pixels
    /// at full colour.
    /// </summary>
    public static void DrawGlow(Graphics g, string name, Rectangle bounds, Color color)
    {
        Draw(g, name, Rectangle.Inflate(bounds, 3, 3), Color.FromArgb(40, color));
        Draw(g, name, Rectangle.Inflate(bounds, 1, 1), Color.FromArgb(75, color));
        Draw(g, name, bounds, color);
    }

    public static void Draw(Graphics g, string name, Rectangle bounds, Color color)
    {
        // Saving first lets the final Restore undo the translate, scale, smoothing and
        // interpolation changes. Because of this, callers keep their own transform and settings.
        var old = g.Save();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TranslateTransform(bounds.X, bounds.Y);
        // Scaling also scales the pen, so the 1.8 stroke grows with the icon. At 48 pixels, the
        // stroke is drawn 3.6 pixels wide.
        g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
        using var pen = new Pen(color, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        using var fill = new SolidBrush(color);
        // A name with no matching case, including null, falls to the default shape.
        switch (name)
        {
            case "dashboard":
                g.DrawRectangle(pen, 3, 3, 7, 7); g.DrawRectangle(pen, 14, 3, 7, 7); g.DrawRectangle(pen, 3, 14, 7, 7); g.DrawRectangle(pen, 14, 14, 7, 7);
                break;
            case "heart":
                g.DrawArc(pen, 3, 3, 10, 10, 135, 210); g.DrawArc(pen, 11, 3, 10, 10, 195, 210); g.DrawLine(pen, 3, 10, 12, 21); g.DrawLine(pen, 21, 10, 12, 21);
                break;
            case "shield":
                g.DrawPolygon(pen, new[] { new Point(12, 2), new Point(20, 5), new Point(19, 14), new Point(12, 22), new Point(5, 14), new Point(4, 5), new Point(12, 2) });
                g.DrawLines(pen, new[] { new Point(8, 12), new Point(11, 15), new Point(17, 9) });
                break;
            case "equipment":
                g.DrawLine(pen, 4, 19, 20, 3); g.DrawLine(pen, 4, 3, 20, 19); g.DrawLine(pen, 8, 3, 4, 7); g.DrawLine(pen, 16, 3, 20, 7); g.DrawLine(pen, 8, 19, 4, 15); g.DrawLine(pen, 16, 19, 20, 15);
                break;
            case "tools":
                g.DrawLine(pen, 4, 4, 20, 20); g.DrawLine(pen, 20, 4, 4, 20); g.DrawEllipse(pen, 2, 2, 4, 4); g.DrawEllipse(pen, 18, 18, 4, 4);
                break;
            case "settings":
                // Eight spokes sit 45 degrees apart and run from radius 7 to radius 10 around the
                // centre (12,12).
                g.DrawEllipse(pen, 7, 7, 10, 10); g.FillEllipse(fill, 10, 10, 4, 4); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7, 12 + (float)Math.Sin(a) * 7, 12 + (float)Math.Cos(a) * 10, 12 + (float)Math.Sin(a) * 10); }
                break;
            case "gear":
            {
                // Dedicated settings/rig control, closely matching a classic cog:
                // eight narrow teeth around a heavy ring with a centred hub.
                try { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(Brand.Art("gear-icon"), new RectangleF(0, 0, 24, 24)); break; } catch { }
                    // Each of the 8 teeth adds 4 points: two base points at radius 7.4 and ±0.20
                    // radians, and two tip points at radius 10.4 and ±0.12 radians. This gives a
                    // closed outline of 32 points.
                    var points = new PointF[32];
                    for (int tooth = 0; tooth < 8; tooth++)
                    {
                        double center = tooth * Math.PI / 4;
                        foreach (var step in new[] { (i: 0, offset: -0.20, r: 7.4), (i: 1, offset: -0.12, r: 10.4), (i: 2, offset: 0.12, r: 10.4), (i: 3, offset: 0.20, r: 7.4) })
                        {
                            double angle = center + step.offset;
                            points[tooth * 4 + step.i] = new PointF(12 + (float)Math.Cos(angle) * (float)step.r, 12 + (float)Math.Sin(angle) * (float)step.r);
                        }
                    }
                    g.DrawPolygon(pen, points);
                    // The hub circle is 7 units wide and centred at (12,12).
                    g.DrawEllipse(pen, 8.5f, 8.5f, 7, 7);
                    break;
                }
            case "friend":
                g.DrawEllipse(pen, 3, 3, 7, 7); g.DrawEllipse(pen, 12, 4, 5, 5); g.DrawArc(pen, 1, 11, 12, 12, 180, 180); g.DrawArc(pen, 11, 10, 9, 10, 190, 100); g.DrawLine(pen, 18, 13, 18, 22); g.DrawLine(pen, 14, 17, 22, 17);
                break;
            case "ring":
                g.DrawEllipse(pen, 5, 7, 14, 14); g.DrawPolygon(pen, new[] { new Point(9, 7), new Point(12, 2), new Point(15, 7), new Point(9, 7) });
                break;
            case "key":
                g.DrawEllipse(pen, 12, 2, 9, 9); g.DrawLine(pen, 13, 10, 3, 20); g.DrawLine(pen, 5, 18, 8, 21); g.DrawLine(pen, 8, 15, 11, 18);
                break;
            case "download":
                g.DrawLine(pen, 12, 2, 12, 15); g.DrawLines(pen, new[] { new Point(7, 11), new Point(12, 16), new Point(17, 11) }); g.DrawLines(pen, new[] { new Point(3, 16), new Point(3, 21), new Point(21, 21), new Point(21, 16) });
                break;
            case "eye":
                using (var eye = new System.Drawing.Drawing2D.GraphicsPath()) { eye.AddBezier(2, 12, 8, 3, 16, 3, 22, 12); eye.AddBezier(22, 12, 16, 21, 8, 21, 2, 12); g.DrawPath(pen, eye); }
                g.DrawEllipse(pen, 9, 9, 6, 6);
                break;
            case "sword":
                g.DrawLine(pen, 6, 18, 19, 5); g.DrawLine(pen, 12, 18, 18, 12); g.DrawLine(pen, 7, 13, 11, 17); g.DrawEllipse(pen, 3, 18, 3, 3); break;
            case "robot":
                g.DrawRectangle(pen, 5, 8, 14, 11); g.DrawLine(pen, 12, 8, 12, 4); g.FillEllipse(fill, 10.5f, 1.5f, 3, 3); g.FillEllipse(fill, 8, 12, 3, 3); g.FillEllipse(fill, 13, 12, 3, 3); g.DrawLine(pen, 9, 17, 15, 17); g.DrawLine(pen, 3, 11, 3, 16); g.DrawLine(pen, 21, 11, 21, 16); g.DrawLine(pen, 9, 19, 9, 22); g.DrawLine(pen, 15, 19, 15, 22);
                break;
            case "bow":
                g.DrawArc(pen, 5, 3, 14, 18, -90, 180); g.DrawLine(pen, 12, 3, 12, 21); g.DrawLine(pen, 3, 12, 21, 12); g.DrawLines(pen, new[] { new Point(17, 8), new Point(21, 12), new Point(17, 16) });
                break;
            case "leaf":
                using (var leaf = new System.Drawing.Drawing2D.GraphicsPath()) { leaf.AddBezier(5, 19, 5, 8, 12, 4, 20, 4); leaf.AddBezier(20, 4, 20, 12, 16, 19, 5, 19); g.DrawPath(pen, leaf); }
                g.DrawLine(pen, 5, 19, 15, 9);
                break;
            case "flame":
                using (var flame = new System.Drawing.Drawing2D.GraphicsPath()) { flame.AddBezier(12, 2, 20, 10, 19, 21, 12, 21); flame.AddBezier(12, 21, 5, 21, 4, 12, 12, 2); g.DrawPath(pen, flame); }
                g.DrawArc(pen, 9, 12, 6, 8, 0, 180);
                break;
            case "sun":
                g.FillEllipse(fill, 8, 8, 8, 8); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7, 12 + (float)Math.Sin(a) * 7, 12 + (float)Math.Cos(a) * 10.5f, 12 + (float)Math.Sin(a) * 10.5f); }
                break;
            case "list":
                // Rows at y 6, 12 and 18 each get a bullet dot and a line.
                for (int y = 6; y <= 18; y += 6) { g.DrawLine(pen, 9, y, 21, y); g.FillEllipse(fill, 3, y - 1.5f, 3, 3); }
                break;
            case "play":
                g.FillPolygon(fill, new[] { new Point(7, 4), new Point(20, 12), new Point(7, 20) }); break;
            case "check":
                g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19); g.DrawLines(pen, new[] { new Point(7, 12), new Point(11, 16), new Point(17, 8) }); break;
            default:
                // The fallback is a framed box with a header bar, two tabs and a 3×2 grid of dots
                // (x 7, 12 and 17, y 13 and 17).
                g.DrawRectangle(pen, 3, 5, 18, 16); g.DrawLine(pen, 3, 10, 21, 10); g.DrawLine(pen, 8, 2, 8, 7); g.DrawLine(pen, 16, 2, 16, 7); for (int y = 13; y < 21; y += 4) for (int x = 7; x < 20; x += 5) g.FillRectangle(fill, x, y, 2, 2); break;
        }
        g.Restore(old);
    }
}
