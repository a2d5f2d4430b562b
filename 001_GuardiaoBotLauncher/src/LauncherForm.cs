/*
 * Builds a branded launcher window out of custom-painted Windows Forms controls, and starts it
 * from Main. Main first hands off to a sibling executable when run under one fixed file name, then
 * holds a per-session mutex, validates an optional update-confirmation argument, and either starts
 * the update helper or opens LauncherForm with settings read from launcher.json. When a
 * confirmation path was given, the form's Shown event writes the current release into that file.
 * The painted controls draw on their own surfaces. The hero control keeps one composed bitmap that
 * it rebuilds only when its size changes.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;

/// <summary>
/// Dark panel that paints a faded slice of the landscape art into its lower-right corner, then a
/// small gold compass mark and a double gold frame.
/// </summary>
internal sealed class LauncherSurface : Panel
{
    public LauncherSurface()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = ColorTranslator.FromHtml("#070F16");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Image detail = Brand.Art("atlas-landscape");
        // The art box takes three fifths of the width and two fifths of the height, with a floor
        // of 1 pixel. For a 500x300 panel that is a 300x120 box at (200,180).
        int w = Math.Max(1, Width * 3 / 5), h = Math.Max(1, Height * 2 / 5);
        using (var dim = new ImageAttributes())
        {
            // Matrix33 scales the alpha channel, so the art is drawn at 34% opacity.
            dim.SetColorMatrix(new ColorMatrix { Matrix33 = 0.34f });
            // The source region is the lower-right part of the image, from one third across and
            // halfway down to the far corner.
            graphics.DrawImage(detail, new Rectangle(Width - w, Height - h, w, h),
                detail.Width / 3, detail.Height / 2, detail.Width * 2 / 3, detail.Height / 2, GraphicsUnit.Pixel, dim);
        }
        // Gradients from the solid background colour to transparent are laid over the left half
        // and the top third of the art, so its edges blend into the panel.
        var side = new Rectangle(Width - w - 1, Height - h - 1, w / 2, h + 2);
        using (var brush = new LinearGradientBrush(
            side, BackColor, Color.FromArgb(0, BackColor), LinearGradientMode.Horizontal))
            graphics.FillRectangle(brush, side);
        var top = new Rectangle(Width - w - 1, Height - h - 1, w + 2, h / 3);
        using (var brush = new LinearGradientBrush(
            top, BackColor, Color.FromArgb(0, BackColor), LinearGradientMode.Vertical))
            graphics.FillRectangle(brush, top);
        using var orb = new Pen(Color.FromArgb(70, ThemeColors.Gold), 1f);
        // Center of the compass mark, 46 pixels in from the right edge and 44 down, made of two
        // rings and four crossing lines.
        int ox = Width - 46, oy = 44;
        graphics.DrawEllipse(orb, ox - 22, oy - 22, 44, 44);
        graphics.DrawEllipse(orb, ox - 16, oy - 16, 32, 32);
        graphics.DrawLine(orb, ox - 30, oy, ox + 30, oy);
        graphics.DrawLine(orb, ox, oy - 30, ox, oy + 30);
        graphics.DrawLine(orb, ox - 13, oy - 13, ox + 13, oy + 13);
        graphics.DrawLine(orb, ox + 13, oy - 13, ox - 13, oy + 13);
        using var border = new Pen(Color.FromArgb(200, ThemeColors.Gold));
        graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        using var inner = new Pen(Color.FromArgb(60, ThemeColors.Gold));
        graphics.DrawRectangle(inner, 4, 4, Width - 9, Height - 9);
    }
}

/// <summary>
/// Hero picture: a backdrop that covers the whole control, with the brand figure on top faded at
/// its top and bottom edges. It is composed once per size and then drawn from the cache.
/// </summary>
internal sealed class LauncherHero : Control
{
    private Bitmap? _cache;
    private Size _cacheSize;

    public LauncherHero()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cache?.Dispose();
        base.Dispose(disposing);
    }

    private Bitmap Compose()
    {
        // Premultiplied 32-bit format, sized at least 1x1 so a zero-sized control still yields a
        // valid bitmap.
        var result = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(result);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.Clear(ColorTranslator.FromHtml("#040A10"));
        Image backdrop = Brand.Art("atlas-landscape");
        // Only the right half of the landscape image is used as the backdrop.
        Rectangle right = new(backdrop.Width / 2, 0, backdrop.Width / 2, backdrop.Height);
        // Taking the larger of the two ratios makes the backdrop cover the control, and the
        // overflow is centered and cropped. For a 300x400 control and an 800-pixel-tall half, the
        // scale is 0.5.
        float fillScale = Math.Max((float)result.Width / right.Width, (float)result.Height / right.Height);
        int fillWidth = (int)(right.Width * fillScale), fillHeight = (int)(right.Height * fillScale);
        graphics.DrawImage(backdrop, new Rectangle((result.Width - fillWidth) / 2, (result.Height - fillHeight) / 2, fillWidth, fillHeight), right, GraphicsUnit.Pixel);
        // A mostly opaque dark wash darkens the backdrop so the figure stands out.
        using (var wash = new SolidBrush(Color.FromArgb(150, 4, 10, 16)))
            graphics.FillRectangle(wash, 0, 0, result.Width, result.Height);
        Image hero = Brand.Art("brand-hero");
        // Keeps the middle 76% of the hero image's width, dropping 12% on each side.
        Rectangle subject = new(hero.Width * 12 / 100, 0, hero.Width * 76 / 100, hero.Height);
        // Scales the figure so it is 8 pixels narrower than the control. Height follows the same
        // factor, so a tall figure can overflow vertically and be clipped when centered.
        float scale = (result.Width - 8f) / subject.Width;
        int subjectWidth = (int)(subject.Width * scale), subjectHeight = (int)(subject.Height * scale);
        using var subjectLayer = new Bitmap(subjectWidth, subjectHeight, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(subjectLayer))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(hero, new Rectangle(0, 0, subjectWidth, subjectHeight), subject, GraphicsUnit.Pixel);
        }
        // The pixels are edited in a byte copy and written back before UnlockBits in the finally
        // block, so the lock is released even if the edit throws.
        var bits = subjectLayer.LockBits(new Rectangle(0, 0, subjectWidth, subjectHeight), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            byte[] pixels = new byte[Math.Abs(bits.Stride) * subjectHeight];
            System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
            // The fade band is one sixth of the figure's height on both the top and the bottom
            // edge.
            int fade = Math.Max(1, subjectHeight / 6);
            for (int y = 0; y < subjectHeight; y++)
            {
                double distance = Math.Min(y, subjectHeight - 1 - y);
                double opacity = distance >= fade ? 1 : distance / fade;
                opacity = opacity * opacity * (3 - 2 * opacity);
                // The pixels are premultiplied, so all four bytes of each pixel are scaled by the
                // row's opacity: colour never exceeds alpha and transparent areas stay transparent.
                for (int x = 0; x < subjectWidth * 4; x++) pixels[y * bits.Stride + x] = (byte)(pixels[y * bits.Stride + x] * opacity);
            }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bits.Scan0, pixels.Length);
        }
        finally { subjectLayer.UnlockBits(bits); }
        graphics.DrawImage(subjectLayer, (result.Width - subjectWidth) / 2, (result.Height - subjectHeight) / 2, subjectWidth, subjectHeight);
        return result;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The cached bitmap is rebuilt only when missing or when the control's size changed. The
        // old one is disposed first so resizing does not pile up bitmaps.
        if (_cache is null || _cacheSize != Size)
        {
            _cache?.Dispose();
            _cache = Compose();
            _cacheSize = Size;
        }
        // The frames and corner marks are drawn fresh on every paint, on top of the cached image.
        graphics.DrawImageUnscaled(_cache, 0, 0);
        using (var border = new Pen(Color.FromArgb(220, ThemeColors.Gold)))
            graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        using (var inner = new Pen(Color.FromArgb(70, ThemeColors.Gold)))
            graphics.DrawRectangle(inner, 5, 5, Width - 11, Height - 11);
        using var corner = new Pen(ThemeColors.GoldLight, 2f);
        using var dot = new SolidBrush(ThemeColors.GoldLight);
        // Visits all four corners. dx and dy are +1 or -1 so each 18-pixel bracket and its dot
        // point inward from that corner.
        foreach (int left in new[] { 2, Width - 3 })
        foreach (int top in new[] { 2, Height - 3 })
        {
            int dx = left < Width / 2 ? 1 : -1, dy = top < Height / 2 ? 1 : -1;
            graphics.DrawLine(corner, left, top, left + 18 * dx, top);
            graphics.DrawLine(corner, left, top, left, top + 18 * dy);
            graphics.FillEllipse(dot, left + 6 * dx - 2, top + 6 * dy - 2, 4, 4);
        }
    }

}

/// <summary>
/// Title in two colours on one baseline, shrinking its font until both parts fit the control's
/// width.
/// </summary>
internal sealed class WelcomeTitle : Control
{
    public WelcomeTitle()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        AccessibleName = "Bem-vindo ao GuardiãoBot";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        const string intro = "Bem-vindo ao";
        const string brand = "GuardiãoBot";
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        float size = 23f;
        Font font = new("Georgia", size, FontStyle.Bold);
        // Steps the size down by 0.5 from 23 while the two parts, plus a 9-pixel gap, are wider
        // than Width minus 4. It stops at 15 even if the text still does not fit.
        while (size > 15f && TextRenderer.MeasureText(e.Graphics, intro, font, Size.Empty, flags).Width + 9 + TextRenderer.MeasureText(e.Graphics, brand, font, Size.Empty, flags).Width > Width - 4)
        {
            // Each oversized font is disposed before being replaced, and the last one is disposed
            // by the using block below.
            font.Dispose();
            font = new Font("Georgia", size -= .5f, FontStyle.Bold);
        }
        using (font)
        {
            // The second word starts at the width of the first plus the same 9-pixel gap used in
            // the fit test.
            int splitWidth = TextRenderer.MeasureText(e.Graphics, intro, font, Size.Empty, flags).Width;
            TextRenderer.DrawText(e.Graphics, intro, font, new Point(0, 4), ColorTranslator.FromHtml("#F4EAD0"), flags);
            TextRenderer.DrawText(e.Graphics, brand, font, new Point(splitWidth + 9, 4), ThemeColors.GoldLight, flags);
        }
    }

}

/// <summary>
/// Section label: a gold diamond, the control's Text, then a gradient rule that ends in a second
/// diamond.
/// </summary>
internal sealed class Eyebrow : Control
{
    public Eyebrow()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var gem = new SolidBrush(ThemeColors.Gold);
        void Diamond(int x, int y, int r) => graphics.FillPolygon(gem,
            new[] { new Point(x - r, y), new Point(x, y - r), new Point(x + r, y), new Point(x, y + r) });
        int middle = Height / 2;
        Diamond(6, middle, 4);
        using var font = new Font("Georgia", 10.5f, FontStyle.Regular);
        TextRenderer.DrawText(graphics, Text, font, new Point(18, middle - 11), ThemeColors.GoldLight, TextFormatFlags.NoPadding);
        int textWidth = TextRenderer.MeasureText(graphics, Text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
        int start = 18 + textWidth + 12;
        // The rule starts 12 pixels after the text and is capped at 190 pixels or 8 pixels short
        // of the right edge, whichever comes first.
        int end = Math.Min(Width - 8, start + 190);
        // The brush rectangle is kept at least 2 wide because a zero-width gradient rectangle is
        // rejected. The fill itself runs only when there is room. The closing diamond at end + 4
        // is still drawn when there is not.
        using (var line = new LinearGradientBrush(new Rectangle(start, middle, Math.Max(2, end - start), 2), Color.FromArgb(40, ThemeColors.Gold), ThemeColors.Gold, LinearGradientMode.Horizontal))
            if (end > start) graphics.FillRectangle(line, start, middle, end - start, 1);
        Diamond(end + 4, middle, 4);
    }
}

/// <summary>
/// Framed card with a calendar icon box and the fixed licence-validity heading. Other content is
/// placed on it as child controls.
/// </summary>
internal sealed class ValidityCard : Panel
{
    public ValidityCard()
    {
        DoubleBuffered = true; ResizeRedraw = true; BackColor = ColorTranslator.FromHtml("#081822");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
        using (var brush = new LinearGradientBrush(bounds,
            ColorTranslator.FromHtml("#0F2A33"), ColorTranslator.FromHtml("#07131B"), 90f))
            graphics.FillRectangle(brush, bounds);
        using (var pen = new Pen(Color.FromArgb(210, ThemeColors.Gold))) graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        using (var pen = new Pen(Color.FromArgb(70, ThemeColors.Gold))) graphics.DrawRectangle(pen, 5, 5, Width - 11, Height - 11);
        // 56-pixel icon box centered vertically. Inflating it by -14 leaves a 28-pixel square for
        // the glyph.
        var iconBox = new Rectangle(22, (Height - 56) / 2, 56, 56);
        using (var glass = new SolidBrush(Color.FromArgb(120, 6, 18, 26))) graphics.FillRectangle(glass, iconBox);
        using (var pen = new Pen(Color.FromArgb(200, ThemeColors.Gold))) graphics.DrawRectangle(pen, iconBox);
        UiGlyph.DrawGlow(graphics, "calendar", Rectangle.Inflate(iconBox, -14, -14), ThemeColors.GoldLight);
        using var title = new Font("Georgia", 9.5f);
        TextRenderer.DrawText(graphics, "VALIDADE DA LICENÇA", title, new Point(86, 16), ThemeColors.Gold, TextFormatFlags.NoPadding);
        using var gem = new SolidBrush(ThemeColors.GoldLight);
        int x = Width / 2, y = Height - 6;
        graphics.FillPolygon(gem, new[] { new Point(x - 5, y), new Point(x, y - 4), new Point(x + 5, y), new Point(x, y + 4) });
    }

}

/// <summary>
/// Wraps a supplied label, placed right of a check glyph, and recolours both the label and the
/// glyph from the label's text.
/// </summary>
internal sealed class StatusLine : Control
{
    public Label Status { get; }

    public StatusLine(Label status)
    {
        Status = status;
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Status.Location = new Point(30, 3);
        Controls.Add(Status);
        // Every text change re-evaluates Positive and repaints, so the glyph colour follows the
        // label.
        Status.TextChanged += (_, _) =>
        {
            Status.ForeColor = Positive ? ThemeColors.Emerald : Brand.Muted;
            Invalidate();
        };
        Status.ForeColor = Brand.Muted;
    }

    /// <summary>
    /// Positive when the text contains "ativa", or contains "disponível" but not "indispon".
    /// "Servidor indisponível" contains both, so it stays muted.
    /// </summary>
    private bool Positive => Status.Text.Contains("ativa", StringComparison.OrdinalIgnoreCase) ||
        (Status.Text.Contains("disponível", StringComparison.OrdinalIgnoreCase) && !Status.Text.Contains("indispon", StringComparison.OrdinalIgnoreCase));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        UiGlyph.Draw(e.Graphics, "check", new Rectangle(4, 3, 22, 22), Positive ? ThemeColors.Emerald : Brand.Muted);
    }

}

/// <summary>
/// Deserialized from launcher.json through the positional constructor. With default serializer
/// options, JSON property names must match ServerUrl and BotPath exactly.
/// </summary>
internal sealed record LauncherSettings(string ServerUrl, string BotPath);

internal static class LauncherLog
{
    /// <summary>
    /// Appends one line per error: timestamp, context, exception type name, HResult in hex, and at
    /// most 300 characters of the message with line breaks flattened to spaces.
    /// </summary>
    public static void Write(string context, Exception error)
    {
        try
        {
            string path = Path.Combine(License.UserDir, "launcher-errors.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Once the log is over 64 KiB it is deleted and started over, which keeps its size
            // bounded.
            if (File.Exists(path) && new FileInfo(path).Length > 64 * 1024) File.Delete(path);
            string detail = error.Message.Length > 300 ? error.Message[..300] : error.Message;
            File.AppendAllText(path,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {context}: {error.GetType().Name} 0x{error.HResult:X8} {detail.ReplaceLineEndings(" ")}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
        catch (Exception) { }
    }
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Under this one process file name, and without the update-health flag, the process
        // relaunches GuardiaoBotLauncher.exe from the same folder with the same arguments, then
        // exits without showing UI.
        if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "FutureBotLauncher", StringComparison.OrdinalIgnoreCase) &&
            !args.Contains("--update-health"))
        {
            ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "GuardiaoBotLauncher.exe")) { UseShellExecute = false };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
            return;
        }
        ApplicationConfiguration.Initialize();
        // The mutex is owned for the whole of Main through using. The Local prefix limits
        // single-instance checking to the current Windows session.
        using var single = new Mutex(true, @"Local\FutureBotLauncher", out bool first);
        if (!first) { MessageBox.Show("O Launcher já está aberto nesta sessão do Windows."); return; }
        try
        {
            // The package root is the parent of the executable's folder, and the update folder and
            // health file are resolved against it.
            string packageRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            string? health = null;
            // Accepts exactly two arguments. The path must sit directly in the root's .updates
            // folder and be named "health-" followed by a 32-digit GUID in "N" format. name[7..]
            // skips the 7-character prefix.
            if (args.Length == 2 && args[0] == "--update-health")
            {
                health = Path.GetFullPath(args[1]);
                string? parent = Path.GetDirectoryName(health), name = Path.GetFileName(health);
                if (parent != Path.Combine(packageRoot, ".updates") || !name.StartsWith("health-", StringComparison.Ordinal) || !Guid.TryParseExact(name[7..], "N", out _))
                    throw new InvalidDataException("Confirmação de atualização inválida.");
                UpdateProtocol.CheckNoLinks(packageRoot, health);
            }
            // A pending update without a confirmation path hands control to the update helper and
            // returns before any window opens.
            if (UpdateInstaller.Pending(packageRoot) && health is null)
            {
                UpdateRuntime.StartHelper(packageRoot, null);
                return;
            }
            var settings = JsonSerializer.Deserialize<LauncherSettings>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"))) ??
                throw new InvalidDataException("Configuração vazia.");
            using var form = new LauncherForm(settings);
            // The confirmation file is written only after the form is first shown, so it records a
            // launch that actually reached the UI.
            if (health is not null) form.Shown += (_, _) => UpdateProtocol.AtomicText(health, ReleaseInfo.Current);
            Application.Run(form);
        }
        catch (Exception)
        {
            MessageBox.Show("Não foi possível abrir. Confira a instalação do aplicativo.", "GuardiãoBot");
        }
    }
}

/// <summary>
/// Pairs a release manifest with the directory that holds its prepared files.
/// </summary>
internal sealed record PreparedUpdate(ReleaseManifest Manifest, string Directory);
