/*
 * Paints a banner-style header strip with a title, an optional subtitle, a glyph, part of the
 * "atlas-landscape" artwork, a compass-like rose and gold rules. OnPaint picks between two
 * layouts. When Compact is true it hands the whole paint to PaintRich, which uses a bolder, opaque
 * navy look with a glowing glyph and corner brackets. Otherwise it draws a lighter panel look
 * inline. Both layouts compute every position from the current Width and Height, so the control
 * can be laid out at any size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class SectionHeader : Control
{
    public string Subtitle { get; set; } = "";
    public string Glyph { get; set; } = "shield";
    /// <summary>
    /// When true, OnPaint draws the PaintRich layout and returns without running the default layout
    /// below it.
    /// </summary>
    public bool Compact { get; set; }

    public SectionHeader()
    {
        DoubleBuffered = true;
        // Every resize triggers a full repaint, which is needed because the art crop, text boxes
        // and ornaments are all placed relative to Width and Height.
        ResizeRedraw = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Clears to navy, places the artwork on the right, fades the seam, then draws the glyph, text,
    /// rose and frame in that order so later layers sit on top.
    /// </summary>
    private void PaintRich(PaintEventArgs e)
    {
        var g = e.Graphics;
        var navy = ColorTranslator.FromHtml("#0B1620");
        g.Clear(navy);
        var landscape = Brand.Art("atlas-landscape");
        // The left 38% stays plain navy for the text, and the artwork fills the rest. For Width
        // 800, leftPanel is 304 and rightPanel is 496. Math.Max keeps the target at least 1 pixel
        // wide on a zero-width control.
        int leftPanel = Width * 38 / 100;
        int rightPanel = Math.Max(1, Width - leftPanel);
        using (var attr = new System.Drawing.Imaging.ImageAttributes())
        {
            // Matrix33 scales the image's alpha, so the art is drawn at 90% opacity over the navy.
            // The source rectangle below crops the vertical middle two-thirds, starting one third
            // in from the left.
            attr.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.9f });
            g.DrawImage(landscape,
                new Rectangle(leftPanel, 0, rightPanel, Height),
                landscape.Width / 3, landscape.Height / 6,
                landscape.Width * 2 / 3, landscape.Height * 2 / 3,
                GraphicsUnit.Pixel, attr);
        }
        // Starts one pixel left of the art edge and covers half the art width, fading from solid
        // navy to transparent so the art blends into the text panel. With rightPanel 496, it is
        // 250 pixels wide.
        using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(leftPanel - 1, 0, rightPanel / 2 + 2, Height), navy,
            Color.FromArgb(0, navy), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            g.FillRectangle(fade, new Rectangle(leftPanel - 1, 0, rightPanel / 2 + 2, Height));

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        UiGlyph.DrawGlow(g, Glyph, new Rectangle(22, (Height - 40) / 2, 40, 40), ThemeColors.Gold);
        using (var titleFont = new Font("Segoe UI", 22, FontStyle.Bold))
            TextRenderer.DrawText(g, Text, titleFont, new Rectangle(78, 8, Width - 90, 40),
                ColorTranslator.FromHtml("#F7F0DD"), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        if (!string.IsNullOrWhiteSpace(Subtitle))
            using (var f = new Font("Segoe UI", 10.5f))
                TextRenderer.DrawText(g, Subtitle, f, new Rectangle(79, 50, Width - 90, 24),
                    Theme.Secondary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The rose needs room beside the title, so it is skipped on narrow headers.
        if (Width > 520)
        {
            using var pen = new Pen(Color.FromArgb(200, ThemeColors.Gold), 1.4f);
            int cx = Width - 52, cy = Height / 2;
            g.DrawEllipse(pen, cx - 26, cy - 26, 52, 52);
            g.DrawEllipse(pen, cx - 20, cy - 20, 40, 40);
            g.DrawLine(pen, cx, cy - 34, cx, cy + 34);
            g.DrawLine(pen, cx - 34, cy, cx + 34, cy);
            g.DrawLine(pen, cx - 16, cy - 16, cx + 16, cy + 16);
            g.DrawLine(pen, cx + 16, cy - 16, cx - 16, cy + 16);
        }

        using var rule = new Pen(Color.FromArgb(215, ThemeColors.Gold));
        g.DrawRectangle(rule, 1, 1, Width - 3, Height - 3);
        using var corner = new Pen(ThemeColors.GoldLight, 2f);
        // The loops visit the four frame corners. dx and dy point inward, so each corner gets two
        // 18-pixel strokes and a dot 4 pixels inside. For example, with Width 800 and Height 90,
        // the corner at (798, 1) draws leftward and downward.
        foreach (int x in new[] { 1, Width - 2 })
            foreach (int y in new[] { 1, Height - 2 })
            {
                int dx = x < Width / 2 ? 1 : -1, dy = y < Height / 2 ? 1 : -1;
                g.DrawLine(corner, x, y, x + 18 * dx, y);
                g.DrawLine(corner, x, y, x, y + 18 * dy);
                g.FillEllipse(Brushes.Gold, x + 4 * dx - 2, y + 4 * dy - 2, 4, 4);
            }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Compact)
        {
            PaintRich(e);
            return;
        }
        var g = e.Graphics;
        g.Clear(ThemeColors.Panel);

        var landscape = Brand.Art("atlas-landscape");
        using (var attr = new System.Drawing.Imaging.ImageAttributes())
        {
            attr.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.19f });
            g.DrawImage(landscape,
                new Rectangle(Math.Max(0, Width / 2), 0, Math.Max(1, Width / 2), Height),
                landscape.Width / 2, 0, landscape.Width / 2, landscape.Height / 2,
                GraphicsUnit.Pixel, attr);
        }

        // Taller headers get more top padding. With Height 100, the offset is 18, so the glyph
        // sits at y 22, the title box at 18 and the subtitle box at 51. Below 90, everything moves
        // up to 6.
        int top = Height >= 90 ? 18 : 6;
        UiGlyph.Draw(g, Glyph, new Rectangle(17, top + 4, 31, 31), ThemeColors.Gold);
        using var titleFont = new Font("Segoe UI", 16, FontStyle.Bold);
        TextRenderer.DrawText(g, Text, titleFont, new Rectangle(59, top, Width - 70, 32), ThemeColors.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            using var f = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            TextRenderer.DrawText(g, Subtitle, f, new Rectangle(59, top + 33, Width - 70, 24), ThemeColors.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        // The faint rose appears only above 480 pixels wide. Antialiasing is switched on here
        // because this layout does not set it earlier.
        if (Width > 480)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var ringPen = new Pen(Color.FromArgb(80, ThemeColors.Gold), 1f);
            int cx = Width - 48, cy = Height / 2;
            g.DrawEllipse(ringPen, cx - 23, cy - 23, 46, 46);
            g.DrawLine(ringPen, cx - 29, cy, cx + 29, cy);
            g.DrawLine(ringPen, cx, cy - 29, cx, cy + 29);
            g.DrawLine(ringPen, cx - 15, cy - 15, cx + 15, cy + 15);
            g.DrawLine(ringPen, cx + 15, cy - 15, cx - 15, cy + 15);
        }

        using var rule = new Pen(ThemeColors.Gold);
        // This layout draws only a top and a bottom rule, inset two pixels at each end, instead of
        // the full frame used by PaintRich.
        g.DrawLine(rule, 2, 1, Width - 3, 1);
        g.DrawLine(rule, 2, Height - 2, Width - 3, Height - 2);
    }
}
