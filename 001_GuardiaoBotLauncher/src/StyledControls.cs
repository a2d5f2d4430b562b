/*
 * Replaces the stock look of a check box and a radio button with owner-drawn versions in the theme
 * colours. Each OnPaint first fills its background from the parent, or from BackColor if that
 * fails, then draws a DPI-scaled box or circle, the text beside it, and a focus rectangle when
 * cues are shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class StyledCheckBox : CheckBox
{
    public StyledCheckBox()
    {
        // UserPaint routes all drawing through OnPaint below, and double buffering avoids flicker
        // while the whole control is repainted.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Parent is null)
            e.Graphics.Clear(BackColor);
        else
        {
            // Copies the parent's pixels behind the control so it appears transparent. If that
            // throws, the control falls back to a flat BackColor fill instead of failing the
            // paint.
            try { ButtonRenderer.DrawParentBackground(e.Graphics, ClientRectangle, this); }
            catch { e.Graphics.Clear(BackColor); }
        }

        // Scales the 13-pixel box with the monitor DPI, with a floor of 12. At 96 DPI it is 13,
        // and at 144 DPI it is 19 (19.5 truncated).
        int size = Math.Max(12, (int)(13 * e.Graphics.DpiX / 96.0f));
        var box = new Rectangle(1, (Height - size) / 2, size, size);
        // The emerald fill and border appear only when the box is both checked and enabled. A
        // disabled checked box keeps the background fill and shows a muted tick.
        using var fill = new SolidBrush(Checked && Enabled ? ThemeColors.EmeraldDark : ThemeColors.Background);
        using var border = new Pen(Checked && Enabled ? ThemeColors.Emerald : ThemeColors.Muted);
        e.Graphics.FillRectangle(fill, box);
        e.Graphics.DrawRectangle(border, box);
        if (Checked)
        {
            using var mark = new Pen(Enabled ? ThemeColors.Background : ThemeColors.Muted, 2f);
            // The tick runs from the left middle, down to the bottom centre, and up to the top
            // right. With size 13 and Height 24, the box spans y 5 to 18 and the points are
            // (4,11), (7,15) and (12,8).
            e.Graphics.DrawLines(mark, new[] {
                new Point(4, box.Top + size / 2),
                new Point(1 + size / 2, box.Bottom - 3),
                new Point(box.Right - 2, box.Top + 3) });
        }

        // The text starts 5 pixels past the box and keeps at least 1 pixel of width when the
        // control is narrower than the box.
        var textBounds = new Rectangle(size + 5, 0, Math.Max(1, Width - size - 5), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, Enabled ? ForeColor : ThemeColors.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, textBounds, ForeColor, BackColor);
    }
}

sealed class StyledRadioButton : RadioButton
{
    public StyledRadioButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Parent is null)
            e.Graphics.Clear(BackColor);
        else
        {
            try { ButtonRenderer.DrawParentBackground(e.Graphics, ClientRectangle, this); }
            catch { e.Graphics.Clear(BackColor); }
        }
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int size = Math.Max(12, (int)(14 * e.Graphics.DpiX / 96.0f));
        var circle = new Rectangle(1, (Height - size) / 2, size, size);
        using var back = new SolidBrush(ThemeColors.Background);
        using var pen = new Pen(Checked && Enabled ? ThemeColors.Emerald : ThemeColors.Muted);
        e.Graphics.FillEllipse(back, circle);
        e.Graphics.DrawEllipse(pen, circle);
        if (Checked)
        {
            using var fill = new SolidBrush(Enabled ? ThemeColors.Emerald : ThemeColors.Muted);
            // Shrinking the circle by 4 pixels on every side leaves a centred dot. At 96 DPI, the
            // 14-pixel ring holds a 6-pixel dot.
            e.Graphics.FillEllipse(fill, Rectangle.Inflate(circle, -4, -4));
        }
        var textBounds = new Rectangle(size + 6, 0, Math.Max(1, Width - size - 6), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, Enabled ? ForeColor : ThemeColors.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, textBounds, ForeColor, Color.Transparent);
    }
}
