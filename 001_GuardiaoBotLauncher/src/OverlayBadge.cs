/*
 * Paints a square status tile for a feature. It uses a vertical gradient fill and a border tinted
 * by the on flag, a centre mark, and a small corner dot. The centre shows the "bot" artwork when
 * emblem is set. Otherwise it shows the vector friend glyph for "friend", or the icon string drawn
 * as a text symbol.
 */
using System.Drawing;
using System.Windows.Forms;

static class OverlayBadge
{
    public static void Draw(Graphics g, Rectangle r, string icon, bool emblem, bool on, bool paused)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fill = new System.Drawing.Drawing2D.LinearGradientBrush(r,
            on ? Color.FromArgb(0, 53, 38) : ThemeColors.Secondary, ThemeColors.Background, 90);
        g.FillRectangle(fill, r);
        using var border = new Pen(on ? ThemeColors.EmeraldDark : ThemeColors.Border);
        g.DrawRectangle(border, r);
        if (emblem) g.DrawImage(Brand.Art("bot"), Rectangle.Inflate(r, -4, -4));
        else if (icon == "friend") UiGlyph.Draw(g, "friend", Rectangle.Inflate(r, -7, -7), on ? ThemeColors.Emerald : ThemeColors.Gold);
        else using (var font = new Font("Segoe UI Symbol", 18, FontStyle.Bold)) TextRenderer.DrawText(g, icon, font, r, on ? ThemeColors.Emerald : ThemeColors.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // Paused takes priority over on, so a feature that is on and paused shows the gold dot.
        // The 5-pixel dot sits 3 pixels in from the bottom-right corner.
        using var dot = new SolidBrush(paused ? ThemeColors.Gold : on ? ThemeColors.Emerald : ThemeColors.Muted);
        g.FillEllipse(dot, r.Right - 8, r.Bottom - 8, 5, 5);
    }
}
