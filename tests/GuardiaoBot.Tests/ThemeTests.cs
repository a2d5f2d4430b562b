// The painted controls and the theme as the bot's own windows use them.
using System.Reflection;

public class ThemeTests
{
    private static void Call(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { e });

    [Fact]
    public void KeyBoxCapturesTheNextMainKeyAfterAClick()
    {
        using var box = new KeyBox();
        var raised = new List<string>();
        box.KeyChanged += raised.Add;
        box.PerformClick();
        Assert.Equal("aperte…", box.Text);
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.ShiftKey | Keys.Shift));
        Assert.Equal("aperte…", box.Text);
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.F5 | Keys.Control));
        Assert.Equal("F5", box.Key);
        Assert.Equal("F5", box.Text);

        box.PerformClick();
        Call(box, "OnLostFocus", EventArgs.Empty);
        Assert.Equal("F5", box.Text);
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.F6));
        Assert.Equal("F5", box.Key);

        box.PerformClick();
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal("", box.Key);
        Assert.Equal("Set Key", box.Text);
        Assert.Equal(new[] { "F5", "" }, raised);
    }

    [Fact]
    public void ApplyStylesFieldsAndLeavesPaintedAndKeptControlsAlone()
    {
        using var form = new Form();
        var text = new TextBox();
        var gold = new GoldButton { BackColor = Color.Red };
        var panel = new GoldPanel { BackColor = Color.Navy };
        var check = new StyledCheckBox();
        var kept = new Label { Tag = "keep-color", ForeColor = Color.Lime, BackColor = Color.White };
        panel.Controls.Add(check);
        form.Controls.AddRange(new Control[] { text, gold, panel, kept });
        Theme.Apply(form);
        Assert.Equal(Theme.Field, text.BackColor);
        Assert.Equal(Theme.Text, text.ForeColor);
        Assert.Equal(Color.Red, gold.BackColor);
        Assert.Equal(Color.Navy, check.BackColor);
        Assert.Equal(Color.Lime, kept.ForeColor);
        Assert.Equal(Color.Transparent, kept.BackColor);
    }

    [Fact]
    public void GroupSectionsWrapsEachTitlesRowsInACardAndUsesTwoColumnsFromThreeCards()
    {
        using var list = new FlowLayoutPanel { Width = 1000 };
        var intro = Theme.Hint("intro");
        var rows = new Control[] { new CheckBox(), new CheckBox(), new CheckBox() };
        list.Controls.AddRange(new Control[] { intro, Theme.SectionTitle("A"), rows[0], Theme.SectionTitle("B"), rows[1], Theme.SectionTitle("C"), rows[2] });
        Theme.GroupSections(list);
        Assert.Same(intro, list.Controls[0]);
        var cards = list.Controls.OfType<DarkCard>().ToList();
        Assert.Equal(3, cards.Count);
        Assert.Equal("A", cards[0].Controls[0].Controls[0].Text);
        Assert.Same(rows[0], cards[0].Controls[0].Controls[1]);

        using var two = new FlowLayoutPanel { Width = 1000 };
        var first = Theme.Hint("intro");
        two.Controls.AddRange(new Control[] { first, Theme.SectionTitle("A"), new CheckBox(), Theme.SectionTitle("B"), Theme.SectionTitle("C") });
        Theme.GroupSections(two, true);
        Assert.Same(first, two.Controls[0]);
        var table = Assert.IsType<TableLayoutPanel>(two.Controls[1]);
        Assert.Equal(2, table.GetControlFromPosition(0, 0)!.Controls.Count);
        Assert.Single(table.GetControlFromPosition(1, 0)!.Controls.OfType<DarkCard>());
    }

    [Fact]
    public void HeaderKnowsTheBotsPagesAndShieldsTheRest()
    {
        var healing = (SectionHeader)Theme.Header("Healing");
        Assert.Equal("heart", healing.Glyph);
        Assert.Equal("Cure seu personagem com regras de vida, mana e prioridade.", healing.Subtitle);
        var other = (SectionHeader)Theme.Header("healing");
        Assert.Equal("shield", other.Glyph);
        Assert.Equal("", other.Subtitle);
    }

    [Fact]
    public void HelperTextGrowsTallerWhenNarrower()
    {
        var label = Theme.Helper(string.Join(" ", Enumerable.Repeat("palavra", 30)));
        label.Width = 600;
        int wide = label.Height;
        label.Width = 150;
        Assert.True(label.Height > wide);
    }

    [Fact]
    public void EveryPaintedControlPaintsUnderMono()
    {
        var card = Theme.Card("Licença", "key", "texto", out _);
        var controls = new Control[]
        {
            new LauncherHero(), new LauncherSurface(), new ValidityCard(), new StatusLine(new Label { Text = "Licença ativa" }),
            new UpdateBar { Value = 40 }, new WelcomeTitle(), new Eyebrow { Text = "Sua licença" }, card, new GoldButton { Text = "Ok" },
            new EmeraldButton { Text = "Abrir" }, new KeyBox(), new StyledCheckBox { Text = "a", Checked = true }, new StyledRadioButton { Text = "b", Checked = true },
            new SectionHeader { Text = "Tools — PvP", Glyph = "tools", Compact = true }, new GlyphMark { Glyph = "heart", ForeColor = ThemeColors.Gold },
            new BrandMark("bot"), new GuardianHero(), new GoldPanel(),
        };
        foreach (var control in controls)
        {
            control.Size = new Size(240, 120);
            using var bitmap = new Bitmap(240, 120);
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, 240, 120));
            Assert.True(Colours(bitmap) > 1, control.GetType().Name + " painted nothing");
        }
        using var badge = new Bitmap(44, 44);
        using (var g = Graphics.FromImage(badge)) OverlayBadge.Draw(g, new Rectangle(0, 0, 43, 43), "", true, true, false);
        Assert.True(Colours(badge) > 1);
    }

    private static int Colours(Bitmap bitmap)
    {
        var seen = new HashSet<int>();
        for (int x = 0; x < bitmap.Width; x += 3)
            for (int y = 0; y < bitmap.Height; y += 3) seen.Add(bitmap.GetPixel(x, y).ToArgb());
        return seen.Count;
    }
}
