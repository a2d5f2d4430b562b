/*
 * The containers that Theme's factories return: AtlasCard (a framed card with a glyph and title in
 * a header band, its children kept below the band) and WrapLabel (text that wraps to the label's
 * width, its height following the wrapped text). The controls after them are only the types that
 * Theme.Style tests for.
 */
using System.Drawing;
using System.Windows.Forms;
namespace GuardiaoBotLauncher;

internal sealed class AtlasCard : GoldPanel
{
    private const int Band = 38;
    private string _title = "", _glyph = "shield";

    public AtlasCard()
    {
        GoldAccent = true;
        BackColor = Theme.CardBack;
        Padding = new Padding(14, Band + 8, 14, 12);
    }

    public string Title { get => _title; set { _title = value; Invalidate(); } }
    public string Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var band = new SolidBrush(Color.FromArgb(60, ThemeColors.Gold))) e.Graphics.FillRectangle(band, 1, 1, Math.Max(0, Width - 2), Band - 1);
        using (var rule = new Pen(Color.FromArgb(120, ThemeColors.Gold))) e.Graphics.DrawLine(rule, 1, Band, Math.Max(1, Width - 2), Band);
        UiGlyph.Draw(e.Graphics, Glyph, new Rectangle(12, (Band - 20) / 2, 20, 20), ThemeColors.GoldLight);
        TextRenderer.DrawText(e.Graphics, Title, Theme.Big, new Rectangle(40, 0, Math.Max(0, Width - 48), Band), Theme.Title, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

internal sealed class WrapLabel : Label
{
    public WrapLabel() => AutoSize = false;

    private void Fit()
    {
        int width = Math.Max(1, Width - Padding.Horizontal);
        Height = TextRenderer.MeasureText(Text, Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + Padding.Vertical;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
}

internal sealed class NavButton : GoldButton;
internal sealed class Bar : Control;
internal sealed class InfoCard : GoldPanel;
internal sealed class ContentSurface : Panel;
internal sealed class SideEmblem : Control;
internal sealed class SideArt : Panel;
internal sealed class DialogHeader : Panel;
