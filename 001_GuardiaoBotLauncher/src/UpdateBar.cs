/// <summary>
/// Draws a flat percentage progress bar: a dark track, a vertical gold gradient fill and a border,
/// with the percentage text centered on top. Setting Value clamps it to 0–100 and repaints only
/// when the value changes.
/// </summary>
internal sealed class UpdateBar : Control
{
    private static readonly Color Track = ColorTranslator.FromHtml("#0A1620");
    private static readonly Color Ink = ColorTranslator.FromHtml("#070F16");
    private static readonly Color Cream = ColorTranslator.FromHtml("#F4EAD0");
    private static readonly Color GoldLow = ColorTranslator.FromHtml("#B8892F");
    private static readonly Color GoldHigh = ColorTranslator.FromHtml("#F2D68E");
    private int _value;
    public UpdateBar() { DoubleBuffered = true; ResizeRedraw = true; Height = 22; }
    public int Value { get => _value; set { var v = Math.Clamp(value, 0, 100); if (v == _value) return; _value = v; Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Width-1 and Height-1 keep the border's right and bottom edges inside the control.
        var outer = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (var background = new SolidBrush(Track)) graphics.FillRectangle(background, outer);
        // The fill starts at x=2 with 3 pixels reserved. For example, Width 203 gives an outer
        // width of 202, and at 50% the fill is 199*50/100 = 99 pixels.
        var filled = (outer.Width - 3) * _value / 100;
        if (filled > 0)
        {
            var bar = new Rectangle(2, 2, filled, outer.Height - 3);
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                bar, GoldLow, GoldHigh, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            graphics.FillRectangle(brush, bar);
        }
        using (var border = new Pen(Color.FromArgb(220, ThemeColors.Gold))) graphics.DrawRectangle(border, outer);
        // The text is dark once the fill reaches half, where it lies under the centered label, and
        // light over the empty track otherwise.
        TextRenderer.DrawText(graphics, _value + "%", Font, outer, _value >= 50 ? Ink : Cream,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }
}
