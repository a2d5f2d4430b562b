/*
 * Gives the launcher's windows a shared dark look. Color and font fields feed a recursive Apply
 * walk that restyles each control by its type, and it leaves alone the custom controls that paint
 * themselves. Grids get a hand-drawn checkbox through a CellPainting handler, and scrollable
 * inputs get a native window theme whenever their handle exists. Factory methods build cards,
 * helper text, section titles and headers whose icon and Portuguese subtitle are chosen from the
 * header text. GroupSections then wraps the controls after each section title into a sized card
 * and lays the cards out in one column, or in two when asked and there are at least three cards,
 * rewidening them whenever the list resizes.
 */
#pragma warning disable CA1416
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace GuardiaoBotLauncher;

internal static class Theme
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(nint hwnd, string app, string? list);
    public static readonly Color Back = ThemeColors.Background;
    public static readonly Color Side = ThemeColors.Background;
    public static readonly Color Surface = ThemeColors.Panel;
    public static readonly Color Field = ColorTranslator.FromHtml("#111C26");
    public static readonly Color ButtonBack = ThemeColors.Secondary, ButtonHover = ThemeColors.Panel, Edge = ThemeColors.Border, Text = ThemeColors.Text, Dim = ThemeColors.Muted;
    public static readonly Color Title = ThemeColors.Gold, On = ThemeColors.Emerald, Off = ThemeColors.Error;
    public static readonly Color Hp = Color.FromArgb(228, 106, 106), Mana = Color.FromArgb(82, 150, 220);
    public static readonly Font Font = new("Segoe UI", 9F), Bold = new("Segoe UI", 9F, FontStyle.Bold), Big = new("Segoe UI", 11F, FontStyle.Bold);
    public static readonly Color CardBack = ColorTranslator.FromHtml("#0F1A23"), Secondary = ColorTranslator.FromHtml("#CBD6E1");
    public static readonly Color Gold = ThemeColors.Gold;
    /// <summary>
    /// Applies the theme now if the handle exists, and again on every later HandleCreated, so a
    /// recreated handle is themed again; errors from the native call are swallowed. Each call adds
    /// another handler.
    /// </summary>
    public static void DarkScroll(Control c) { void SetDarkTheme() { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } } if (c.IsHandleCreated) SetDarkTheme(); c.HandleCreated += (_, _) => SetDarkTheme(); }
    /// <summary>
    /// Styles the parent before its children, depth first; controls added later stay unstyled until
    /// Apply runs on them.
    /// </summary>
    public static void Apply(Control root)
    {
        Style(root);
        foreach (Control c in root.Controls) Apply(c);
    }
    private static void Style(Control c)
    {
        if (c is GoldButton or NavButton or Bar or BrandMark or SectionHeader or GoldPanel or InfoCard or AtlasBackdrop) return;
        // Checked before the generic branches below; the checkbox takes the back color of its
        // nearest GoldPanel ancestor, or Back if it has none.
        if (c is StyledCheckBox check) { check.BackColor = Back; for (Control? parent = check.Parent; parent is not null; parent = parent.Parent) if (parent is GoldPanel gold) { check.BackColor = gold.BackColor; break; } check.ForeColor = Text; return; }
        if (c is Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Edge; b.FlatAppearance.MouseOverBackColor = ButtonHover; b.BackColor = ButtonBack; b.ForeColor = Text; return; }
        if (c is TextBox or NumericUpDown or ListBox)
        {
            DarkScroll(c);
            c.BackColor = Field; c.ForeColor = Text;
            if (c is TextBox tb) tb.BorderStyle = BorderStyle.FixedSingle;
            if (c is NumericUpDown nud) nud.BorderStyle = BorderStyle.FixedSingle;
            if (c is ListBox lb) lb.BorderStyle = BorderStyle.FixedSingle;
            return;
        }
        // Owner drawing is added only while DrawMode is Normal, so a second Apply adds no second
        // DrawItem handler and a combo the caller already draws keeps its own drawing. A selected
        // row fills with ButtonHover, disabled text uses Dim, and index -1 draws only the
        // background.
        if (c is ComboBox cb) { cb.FlatStyle = FlatStyle.Flat; cb.BackColor = Field; cb.ForeColor = Text; if (cb.DrawMode == DrawMode.Normal) { cb.DrawMode = DrawMode.OwnerDrawFixed; cb.DrawItem += (_, e) => { using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? ButtonHover : Field); e.Graphics.FillRectangle(brush, e.Bounds); if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, cb.GetItemText(cb.Items[e.Index]), cb.Font, e.Bounds, cb.Enabled ? Text : Dim, TextFormatFlags.VerticalCenter); }; } return; }
        if (c is DataGridView grid) { DarkScroll(grid); Grid(grid); return; }
        if (c is ContentSurface surface) { DarkScroll(surface); return; }
        if (c is SideEmblem or SideArt or DialogHeader) return;
        // A PictureBox tagged "icon-frame" is left as is; any other PictureBox falls through to
        // the fallback at the end.
        if (c is PictureBox p) { if (p.Tag as string == "icon-frame") return; }
        else if (c is Panel or Label)
        {
            // "keep-color" keeps the caller's colors, except that a Label's background still
            // becomes transparent.
            if (c.Tag as string == "keep-color") { if (c is Label) c.BackColor = Color.Transparent; return; }
            c.BackColor = Color.Transparent; c.ForeColor = Text;
            return;
        }
        // Fallback for every other control: Forms keep their back color, and so does any control
        // whose back color already equals Side.
        if (c is not Form && c.BackColor != Side) c.BackColor = Back;
        c.ForeColor = Text;
    }
    private static void Grid(DataGridView grid)
    {
        // Removing before adding leaves exactly one handler even when Grid runs several times on
        // the same grid.
        grid.CellPainting -= PaintCheck;
        grid.CellPainting += PaintCheck;
        var panel = ColorTranslator.FromHtml("#0B1620");
        var alt = ColorTranslator.FromHtml("#0F1D29");
        var border = ColorTranslator.FromHtml("#223341");
        grid.BackgroundColor = panel; grid.BorderStyle = BorderStyle.None; grid.GridColor = border;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersHeight = 34; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#16293A"); grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.GoldLight; grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold); grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#16293A"); grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4,0,0,0);
        grid.DefaultCellStyle.BackColor = panel; grid.AlternatingRowsDefaultCellStyle.BackColor = alt; grid.DefaultCellStyle.ForeColor = ThemeColors.Text; grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.5F); grid.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#14574C"); grid.DefaultCellStyle.SelectionForeColor = Color.White;
        // Raises the row height to at least 30 and keeps any taller template.
        grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 30);
    }
    private static void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only body cells of checkbox columns are drawn here; header cells (index -1) and other
        // columns keep default painting.
        if (e.Graphics is null || sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex] is not DataGridViewCheckBoxColumn) return;
        e.PaintBackground(e.ClipBounds, true);
        // Scales the box with DPI and never goes below 12: 14 px at 96 DPI, and 14*144/96 = 21 px
        // at 144 DPI.
        var size = Math.Max(12, (int)(14 * e.Graphics.DpiX / 96F));
        // Centers the box, for example in a 60 px wide cell with size 14 the box starts (60-14)/2
        // = 23 px from the left edge.
        var rect = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size) / 2, e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        // Only a boxed true counts as checked; null, DBNull or any other value draws an empty box.
        var active = e.Value is bool b && b;
        using var fill = new SolidBrush(active ? ThemeColors.EmeraldDark : ThemeColors.Background);
        using var edge = new Pen(active ? ThemeColors.Emerald : ThemeColors.Muted);
        e.Graphics.FillRectangle(fill, rect); e.Graphics.DrawRectangle(edge, rect);
        if (active)
        {
            using var check = new Pen(ThemeColors.Background, 2);
            // Draws the tick as two strokes; for size 14 at origin (0,0) the points are (3,7),
            // (7,11) and (12,3).
            e.Graphics.DrawLines(check, new[] { new Point(rect.Left + 3, rect.Top + size / 2), new Point(rect.Left + size / 2, rect.Bottom - 3), new Point(rect.Right - 2, rect.Top + 3) });
        }
        // Marking the event handled stops the grid from painting its own checkbox over this one.
        e.Handled = true;
    }
    /// <summary>
    /// The inner stack is returned through the out parameter so the caller can add rows to it. A
    /// subtitle, when given, becomes the first row with a 10 px bottom margin.
    /// </summary>
    public static AtlasCard Card(string title, string glyph, string? subtitle, out TableLayoutPanel stack)
    {
        var card = new AtlasCard { Title = title, Glyph = glyph, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 16) };
        stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        card.Controls.Add(stack);
        if (subtitle is not null) stack.Controls.Add(Helper(subtitle, 0, 0, 10));
        return card;
    }
    /// <summary>
    /// Each call creates a new Font.
    /// </summary>
    public static WrapLabel Helper(string text, int top = 6, int left = 0, int bottom = 0) => new() { Text = text, Font = new Font("Segoe UI", 8.5F), ForeColor = Secondary, Dock = DockStyle.Top, Margin = new Padding(left, top, 0, bottom) };
    public static void Outline(GoldButton b) { b.Primary = false; b.FillOverride = ColorTranslator.FromHtml("#0C1720"); b.BorderOverride = ThemeColors.Gold; b.Font = new Font("Segoe UI", 9.5F); }
    public static Control Header(string text, bool compact = false)
    {
        // Compact headers get a height of 88, the others 82.
        var section = new SectionHeader { Text = text, Dock = DockStyle.Top, Height = compact ? 88 : 82, Compact = compact };
        // Matching is exact and case-sensitive, including the dash in "Tools — PvP"; any other
        // text gets the shield icon and an empty subtitle.
        section.Glyph = text switch { "Overview" => "dashboard", "Healing" => "heart", "Heal Friend" => "friend", "Conditions" => "shield", "Equipment" => "equipment", "Tools — PvP" => "tools", "Config" => "settings", _ => "shield" };
        section.Subtitle = text switch { "Overview" => "Status do bot, cliente e módulos em tempo real.", "Healing" => "Cure seu personagem com regras de vida, mana e prioridade.", "Heal Friend" => "Cure aliados automaticamente com base em vida, mana e prioridades.", "Conditions" => "Buffs, proteções e restrições automáticas do personagem.", "Equipment" => "Troca de itens por condições de HP, mana e estado do jogo.", "Tools — PvP" => "Recursos PvP e controle automático de SSA e Might Ring.", "Config" => "Perfis salvos e configurações do personagem.", _ => "" };
        return section;
    }

    public static Label Hint(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Dim, Margin = new Padding(3, 6, 3, 3) };
    /// <summary>
    /// The "atlas-section" tag is the marker GroupSections looks for when splitting the list into
    /// cards.
    /// </summary>
    public static Label SectionTitle(string text) => new() { Text = text.ToUpperInvariant(), AutoSize = true, ForeColor = Title, Font = Bold, Margin = new Padding(5, 6, 3, 8), Padding = new Padding(0, 3, 0, 3), Tag = "atlas-section" };
    public static void GroupSections(FlowLayoutPanel list, bool twoColumns = false)
    {
        // Takes a snapshot of the children before clearing, so they can be re-added in their
        // original order.
        var items = list.Controls.Cast<Control>().ToArray(); list.Controls.Clear();
        var cards = new List<DarkCard>();
        FlowLayoutPanel? current = null;
        foreach (var item in items)
        {
            if (item.Tag as string == "atlas-section")
            {
                var card = new DarkCard { Width = 760, Padding = new Padding(10), Margin = new Padding(3, 3, 3, 12), BackColor = Surface };
                current = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
                card.Controls.Add(current); cards.Add(card); list.Controls.Add(card);
            }
            // Items before the first section title stay directly in the list; each later item
            // joins the card of the title before it, and the title itself is the card's first
            // child.
            if (current is null) list.Controls.Add(item); else current.Controls.Add(item);
        }
        // Card height is computed once from the current child sizes: with Padding 10 (20 vertical)
        // and two children 30 high with margins 3 and 6, 20 + 2*(30+9) + 4 = 102. Later changes in
        // child size do not update it.
        foreach (var card in cards) card.Height = card.Padding.Vertical + ((FlowLayoutPanel)card.Controls[0]).Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical) + 4;
        // The first two cards go to the left column and all the rest to the right.
        if (twoColumns && cards.Count >= 3)
        {
            foreach (var card in cards) list.Controls.Remove(card);
            var columns = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            var left = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
            var right = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
            left.Controls.Add(cards[0]); left.Controls.Add(cards[1]);
            foreach (var card in cards.Skip(2)) right.Controls.Add(card);
            columns.Controls.Add(left, 0, 0); columns.Controls.Add(right, 1, 0);
            // The height comes from the taller column plus 4.
            columns.Height = Math.Max(left.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical), right.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical)) + 4;
            list.Controls.Add(columns);
            void Fit()
            {
                // With a client width of 1000 the columns get 976, each card (976-16)/2 = 480;
                // narrow lists keep the columns at 760 and the cards at 365 or more.
                columns.Width = Math.Max(760, list.ClientSize.Width - 24);
                var width = Math.Max(365, (columns.Width - 16) / 2);
                foreach (var card in cards) card.Width = width;
            }
            // Each call subscribes another handler, so grouping the same list twice resizes it
            // twice.
            list.SizeChanged += (_, _) => Fit();
            Fit();
            return;
        }
        void Resize()
        {
            // A single column is clamped between 300 and 850, for example a 600 px wide client
            // area gives cards 576 px wide.
            foreach (var card in cards) card.Width = Math.Max(300, Math.Min(850, list.ClientSize.Width - 24));
        }
        list.SizeChanged += (_, _) => Resize();
        Resize();
    }
}
