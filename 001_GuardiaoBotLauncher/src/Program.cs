/*
 * Supplies the launcher's look: a shared colour palette, embedded artwork and icon loading, and
 * custom-painted banners, buttons, panels, backdrops and logos, plus dark window frame colours set
 * through DWM. ThemeColors is the palette everything reads from. Brand caches the PNG artwork that
 * GuardianHero, AtlasBackdrop and BrandMark draw, and its DrawShield vector logo is shared by the
 * hero and BrandMark. Each control keeps little state, calls Invalidate on change and redraws
 * everything in OnPaint. PremiumChrome must be applied to a form before its handle exists.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// These fields copy ThemeColors values when the type initialises, so they mirror the palette under
/// other names.
/// </summary>
internal static class Brand
{
    public static readonly Color Gold = ThemeColors.Gold;
    /// <summary>
    /// Decoded artwork is cached by name, and entries are shared and never disposed, so callers
    /// must not dispose what Art returns.
    /// </summary>
    private static readonly Dictionary<string, Image> Artwork = new();

    public static Image Art(string name)
    {
        if (!Artwork.TryGetValue(name, out var image))
        {
            using var stream = typeof(Brand).Assembly.GetManifestResourceStream($"Brand.{name}.png")!;
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and the source image close, since an image
            // from Image.FromStream needs its stream kept open.
            Artwork[name] = image = new Bitmap(source);
        }
        return image;
    }

    /// <summary>
    /// Each access loads a new Icon that the caller owns.
    /// </summary>
    public static Icon BotIcon => LoadIcon("bot");
    public static Icon LauncherIcon => LoadIcon("launcher");
    public static Icon LoadIcon(string name, int size = 64)
    {
        using var stream = typeof(Brand).Assembly.GetManifestResourceStream($"Brand.{name}.ico")!;
        using var icon = new Icon(stream, new Size(size, size));
        // The Size chooses the closest image in the .ico file, and Clone makes an icon that
        // outlives the disposed stream.
        return (Icon)icon.Clone();
    }
    public static readonly Color Navy = ThemeColors.Background;
    public static readonly Color Card = ThemeColors.Panel;
    public static readonly Color White = ThemeColors.Text;
    public static readonly Color Muted = ThemeColors.Muted;

    /// <summary>
    /// Styles a stock Button: primary gets a gold fill with navy text, the others the card fill. A
    /// new Font is created on every call.
    /// </summary>
    public static void Button(Button b, bool primary = false)
    {
        b.AutoSize = false;
        b.Height = 44;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = primary ? Gold : Color.FromArgb(48, 67, 91);
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(231, 200, 137) : Color.FromArgb(30, 47, 69);
        b.BackColor = primary ? Gold : Card;
        b.ForeColor = primary ? Navy : White;
        b.Font = new("Segoe UI", 10.0F, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
    }

    public static void DrawShield(Graphics g, Rectangle bounds)
    {
        int size = Math.Min(bounds.Width, bounds.Height), x = bounds.X + (bounds.Width - size) / 2, y = bounds.Y + (bounds.Height - size) / 2;
        // The shield fits a centred square of the smaller side. For a 130px square at (x,y) the
        // points are (x+65,y+3), (x+122,y+26), (x+117,y+78), (x+65,y+127), (x+13,y+78) and
        // (x+8,y+26).
        Point[] shield = { new(x + size / 2, y + 3), new(x + size - 8, y + size / 5), new(x + size - 13, y + size * 3 / 5), new(x + size / 2, y + size - 3), new(x + 13, y + size * 3 / 5), new(x + 8, y + size / 5) };
        using (var fill = new SolidBrush(Color.FromArgb(228, 9, 29, 42))) g.FillPolygon(fill, shield);
        // Stroke widths scale with size but have floors, so at 130px the outline is about 4px and
        // the glove stroke about 9px.
        using (var outline = new Pen(ThemeColors.Gold, Math.Max(2, size / 32f)) { LineJoin = LineJoin.Round }) g.DrawPolygon(outline, shield);
        using var glove = new Pen(ThemeColors.Emerald, Math.Max(3, size / 14f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(glove, new[] { new Point(x + size / 3, y + size / 2), new Point(x + size * 9 / 20, y + size * 2 / 3), new Point(x + size * 3 / 4, y + size / 3) });
    }
}

internal sealed class GuardianHero : Control
{
    public GuardianHero()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.Clear(ThemeColors.Secondary);
        Image atlas = Brand.Art("atlas-landscape");
        // Only the right half of the atlas is stretched over the whole control, then darkened by a
        // translucent background wash.
        g.DrawImage(atlas, ClientRectangle, new(atlas.Width / 2, 0, atlas.Width / 2, atlas.Height), GraphicsUnit.Pixel);
        using (var overlay = new SolidBrush(Color.FromArgb(115, ThemeColors.Background))) g.FillRectangle(overlay, ClientRectangle);
        using (var frame = new Pen(ThemeColors.Gold)) g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
        // Shield size is Width minus 60, capped at 130: 200px wide gives 130 and 150px gives 90.
        // Its top sits at least 45px down.
        int shieldSize = Math.Min(Width - 60, 130);
        Brand.DrawShield(g, new((Width - shieldSize) / 2, Math.Max(45, Height / 3 - shieldSize / 2), shieldSize, shieldSize));
        // Text starts at half the height but never above 190px, below the shield. The title font
        // is Width/14 clamped to 17–24pt, so 280px wide gives 20pt.
        int textY = Math.Max(190, Height / 2);
        using var titleFont = new Font("Segoe UI", Math.Clamp(Width / 14F, 17F, 24F), FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var brand = new RectangleF(4, textY, Width - 8, 48);
        using (var light = new SolidBrush(ThemeColors.Text)) g.DrawString("GuardiãoBot", titleFont, light, brand, format);
        using var tagline = new Font("Segoe UI", 9F); TextRenderer.DrawText(g, "Controle, estratégia e proteção", tagline, new Rectangle(10, textY + 50, Width - 20, 45), ThemeColors.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }
}

internal static class ThemeColors
{
    public static readonly Color Background = ColorTranslator.FromHtml("#080F14");
    public static readonly Color Panel = ColorTranslator.FromHtml("#1A2330");
    public static readonly Color Secondary = ColorTranslator.FromHtml("#2A3438");
    public static readonly Color Gold = ColorTranslator.FromHtml("#E0B85A");
    public static readonly Color GoldLight = ColorTranslator.FromHtml("#F2D68E");
    public static readonly Color Emerald = ColorTranslator.FromHtml("#2AD066");
    public static readonly Color EmeraldDark = ColorTranslator.FromHtml("#15934C");
    public static readonly Color Tactical = ColorTranslator.FromHtml("#27E0BC");
    public static readonly Color Text = ColorTranslator.FromHtml("#EDF2F7");
    public static readonly Color Muted = ColorTranslator.FromHtml("#B9C5D1");
    public static readonly Color Border = ColorTranslator.FromHtml("#3C4A50");
    public static readonly Color Error = ColorTranslator.FromHtml("#E85D63");
}

internal class GoldButton : Button
{
    /// <summary>
    /// _hover and _pressed are the only paint state. Every handler below updates them and calls
    /// Invalidate so OnPaint redraws.
    /// </summary>
    private bool _hover;
    private bool _pressed;
    public bool Primary { get; set; } = true;
    public bool Emerald { get; set; }
    public string? IconName { get; set; }
    public Color? FillOverride { get; set; }
    public Color? BorderOverride { get; set; }
    public bool LeftAligned { get; set; }
    public bool Ornate { get; set; }

    public GoldButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        ForeColor = ThemeColors.Text;
        BackColor = ThemeColors.Background;
        Font = new("Segoe UI", 9F, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving also clears pressed, so dragging off a held button does not leave it drawn
        // pressed.
        _hover = _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _pressed = e.Button == MouseButtons.Left;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space matches the button's keyboard activation, and KeyUp clears the flag for any key.
        if (e.KeyCode == Keys.Space)
        {
            _pressed = true;
            Invalidate();
        }

        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnKeyUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // A button that is disabled while held does not stay drawn pressed.
        _pressed = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Using one pixel less than the size keeps DrawRectangle inside the control, because it
        // draws one pixel past the width and height given.
        Rectangle bounds = new(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        Color accent = Emerald ? ThemeColors.Emerald : ThemeColors.Gold;
        // Fill: disabled uses Secondary. Primary uses Muted when pressed, GoldLight on hover, and
        // otherwise the gold or emerald accent. Non-primary uses Panel on hover, and otherwise
        // FillOverride or Secondary.
        Color fill = !Enabled ? ThemeColors.Secondary : Primary
            ? (_pressed ? ThemeColors.Muted : _hover ? ThemeColors.GoldLight : accent)
            : _hover ? ThemeColors.Panel : FillOverride ?? ThemeColors.Secondary;
        if (!Primary && FillOverride is not null && Enabled)
        {
            // The gradient runs from a lighter top to fill at the bottom. Each channel gains 20,
            // 24 and 28, capped at 255, so (100,200,240) becomes (120,224,255). On hover fill is
            // Panel, so the gradient is built from Panel rather than the override.
            Color topColor = Color.FromArgb(Math.Min(255, fill.R + 20), Math.Min(255, fill.G + 24), Math.Min(255, fill.B + 28));
            using var gradient = new LinearGradientBrush(new(0, 0, Width, Math.Max(2, Height)), topColor, fill, 90F);
            e.Graphics.FillRectangle(gradient, bounds);
        }
        else using (var brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, bounds);
        Color line = !Enabled ? Color.FromArgb(53, 63, 59) : Primary ? (_hover ? ThemeColors.GoldLight : accent) : _hover ? ThemeColors.GoldLight : BorderOverride ?? ThemeColors.Border;
        using (var border = new Pen(line)) e.Graphics.DrawRectangle(border, bounds);
        if (!Primary && BorderOverride is { } glowColor && Enabled)
        {
            // The inner glow line uses the BorderOverride colour and is stronger on hover.
            int alpha = _hover ? 120 : 60;
            using var glow = new Pen(Color.FromArgb(alpha, glowColor));
            e.Graphics.DrawRectangle(glow, 1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        }
        // The ornate style paints a gold gradient over the plain fill, then an inner highlight and
        // two diamonds centred 22px from each side, 5px from centre to tip. AntiAlias stays set
        // for the rest of this paint.
        if (Ornate && Primary && Enabled)
        {
            var topGlow = new Rectangle(0, 0, Width, Math.Max(2, Height));
            Color bottom = _pressed ? ThemeColors.Gold : Color.FromArgb(188, 142, 58);
            using (var gradient = new LinearGradientBrush(topGlow, _hover ? Color.FromArgb(250, 228, 160) : ThemeColors.GoldLight, bottom, 90F))
                e.Graphics.FillRectangle(gradient, bounds);
            using var innerBorder = new Pen(Color.FromArgb(110, 255, 244, 205));
            e.Graphics.DrawRectangle(innerBorder, 2, 2, Math.Max(1, Width - 5), Math.Max(1, Height - 5));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var ornament = new SolidBrush(Color.FromArgb(150, 96, 62, 14));
            foreach (int cx in new[] { 22, Width - 22 })
                e.Graphics.FillPolygon(ornament, new[] { new Point(cx - 5, Height / 2), new Point(cx, Height / 2 - 5), new Point(cx + 5, Height / 2), new Point(cx, Height / 2 + 5) });
        }
        // Pressed text shifts down 2px only when there is no icon, since the icon branch resets
        // the bounds.
        var textBounds = new Rectangle(4, _pressed ? 2 : 0, Width - 8, Height);
        if (IconName is not null)
        {
            int textWidth = TextRenderer.MeasureText(Text, Font).Width;
            // The icon plus an 8px gap takes 32px, and icon and text are centred together. Width
            // 200 with text 100px wide gives left 34, the icon at 34–58, and text from 66 and
            // 130px wide. With no text the icon alone is centred.
            int left = LeftAligned ? 16 : Math.Max(8, (Width - textWidth - 32) / 2);
            if (Text.Length == 0) left = (Width - 24) / 2;
            UiGlyph.Draw(e.Graphics, IconName, new Rectangle(left, (Height - 24) / 2, 24, 24), !Enabled ? ThemeColors.Muted : Primary ? ThemeColors.Background : ThemeColors.Gold);
            textBounds = new(left + 32, 0, Width - left - 36, Height);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, !Enabled ? ThemeColors.Muted : Primary ? ThemeColors.Background : ForeColor,
            (IconName is null ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
        {
            // The focus rectangle is inset 5px and drawn against the current fill.
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(bounds, -5, -5), ThemeColors.GoldLight, fill);
        }
    }
}

internal sealed class EmeraldButton : GoldButton
{
    /// <summary>
    /// Emerald swaps only the accent, so the hover and pressed colours stay GoldLight and Muted.
    /// </summary>
    public EmeraldButton() => Emerald = true;
}

internal class GoldPanel : Panel
{
    public bool GoldAccent { get; set; }

    public GoldPanel()
    {
        DoubleBuffered = true;
        BackColor = ThemeColors.Background;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(GoldAccent ? Color.FromArgb(190, ThemeColors.Gold) : ThemeColors.Border);
        e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        if (GoldAccent)
        {
            using var innerGlow = new Pen(Color.FromArgb(85, ThemeColors.Gold));
            e.Graphics.DrawLine(innerGlow, 8, 2, Math.Max(8, Width - 9), 2);
        }
    }
}

/// <summary>
/// Adds nothing and paints exactly as GoldPanel.
/// </summary>
internal sealed class DarkCard : GoldPanel;

internal sealed class AtlasBackdrop : Panel
{
    public AtlasBackdrop()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = ThemeColors.Background;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Image atlas = Brand.Art("atlas-landscape");
        using var watermark = new ImageAttributes();
        // Matrix33 scales alpha, so the art is drawn at 16% opacity.
        watermark.SetColorMatrix(new() { Matrix33 = 0.16F });
        // The right two-thirds of the art fill the right two-thirds of the panel, so Width 900
        // gives a destination starting at 300 and 600px wide.
        Rectangle destination = new(Math.Max(0, Width / 3), 0, Math.Max(1, Width * 2 / 3), Math.Max(1, Height));
        e.Graphics.DrawImage(atlas, destination, atlas.Width / 3, 0, atlas.Width * 2 / 3, atlas.Height, GraphicsUnit.Pixel, watermark);
    }
}

internal sealed class BrandMark : Control
{
    private readonly string _name;
    public BrandMark(string name)
    {
        _name = name;
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The logo is a square of the smaller side less 12, which leaves at least 6px on each
        // side, and it is never smaller than 1px on tiny controls.
        int logoSize = Math.Max(1, Math.Min(Width - 12, Height - 12));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The name bot is drawn as the vector shield, and any other name loads that artwork
        // through Brand.Art.
        if (_name == "bot")
        {
            Brand.DrawShield(e.Graphics, new((Width - logoSize) / 2, (Height - logoSize) / 2, logoSize, logoSize));
        }
        else
        {
            Image icon = Brand.Art(_name);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(icon, new Rectangle((Width - logoSize) / 2, (Height - logoSize) / 2, logoSize, logoSize));
        }
    }
}

internal static class PremiumChrome
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Apply only subscribes to HandleCreated, so it must run before the form's handle exists. The
    /// attributes are applied again whenever the handle is recreated.
    /// </summary>
    public static void Apply(Form form) => form.HandleCreated += (_, _) =>
    {
        try
        {
            int dark = 1;
            // ToWin32 gives the COLORREF form the colour values are passed in. As the local names
            // show, attribute 20 gets the dark flag, 35 the caption colour and 34 the border
            // colour.
            int caption = ColorTranslator.ToWin32(ThemeColors.Background);
            int border = ColorTranslator.ToWin32(ThemeColors.GoldLight);
            DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
            DwmSetWindowAttribute(form.Handle, 35, ref caption, sizeof(int));
            DwmSetWindowAttribute(form.Handle, 34, ref border, sizeof(int));
        }
        catch (DllNotFoundException)
        {
            // Supported Windows versions provide DWM; preserve the standard frame if unavailable.
        }
    };
}
