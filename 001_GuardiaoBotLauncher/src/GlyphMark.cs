/*
 * Draws a single named glyph, centred in the control, in ForeColor on a transparent background.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class GlyphMark : Control
{
    public string Glyph { get; set; } = "calendar";

    public GlyphMark()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The glyph is capped at 28 pixels and also fits the smaller side of the control.
        int size = Math.Min(28, Math.Min(Width, Height));
        var bounds = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        UiGlyph.Draw(e.Graphics, Glyph, bounds, ForeColor);
    }
}
