/*
 * Example of the bot-side parts: one window built the way the bot builds its own, holding
 * ClientInstance.MutexName(pid) while open as the bot does, with a label for the licence state
 * that SessionGate reads and the --pid it was started with.
 */
using GuardiaoBotLauncher;

internal static class BotWindow
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        int pid = ClientInstance.ParsePid(args);
        using var instance = new Mutex(true, ClientInstance.MutexName(pid));
        var gate = new SessionGate(new LicenseStore(License.UserDir), License.DeviceId(), License.PublicKeyPem);
        using var form = new Form { Text = "GuardiãoBot", Icon = Brand.BotIcon, BackColor = Theme.Back, ClientSize = new Size(1100, 800), StartPosition = FormStartPosition.CenterScreen };

        var card = Theme.Card("Licença", "key", "Estado da sessão que o bot confere a cada leitura.", out var stack);
        stack.Controls.Add(Theme.Helper(gate.IsValid() ? "Licença ativa" : "Sem licença: " + gate.Error));
        stack.Controls.Add(Theme.Hint($"--pid {pid}"));

        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var keyBox = new KeyBox();
        var badge = new Panel { Size = new Size(44, 44) };
        badge.Paint += (_, e) => OverlayBadge.Draw(e.Graphics, new Rectangle(0, 0, 43, 43), "", true, true, false);
        var outline = new GoldButton { Text = "Salvar perfil", Size = new Size(160, 34) };
        Theme.Outline(outline);
        var stock = new Button { Text = "Carregar perfil", Width = 160 };
        Brand.Button(stock, true);
        var grid = new DataGridView { Size = new Size(330, 110), AllowUserToAddRows = false, RowHeadersVisible = false };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Ativo", Width = 60 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Regra", Width = 250 });
        grid.Rows.Add(true, "Vida abaixo de 60%");
        grid.Rows.Add(false, "Mana abaixo de 30%");
        list.Controls.AddRange(new Control[]
        {
            Theme.Hint("Linhas antes do primeiro título ficam fora dos cartões."),
            Theme.SectionTitle("Atalhos"), keyBox,
            Theme.SectionTitle("Opções"), new StyledCheckBox { Text = "Curar aliados", Checked = true, AutoSize = true }, new StyledRadioButton { Text = "Prioridade alta", Checked = true, AutoSize = true },
            Theme.SectionTitle("Marcas"), new GlyphMark { Glyph = "heart", Size = new Size(36, 36), ForeColor = ThemeColors.Gold }, badge,
            Theme.SectionTitle("Botões"), outline, stock,
            Theme.SectionTitle("Regras"), grid,
        });
        Theme.GroupSections(list, true);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        content.Controls.Add(list);
        content.Controls.Add(card);
        content.Controls.Add(new SectionHeader { Text = "Tools — PvP", Glyph = "tools", Compact = true, Dock = DockStyle.Top, Height = 88 });
        content.Controls.Add(Theme.Header("Healing"));
        var side = new Panel { Dock = DockStyle.Left, Width = 230 };
        side.Controls.Add(new GuardianHero { Dock = DockStyle.Fill });
        side.Controls.Add(new BrandMark("bot") { Dock = DockStyle.Top, Height = 90 });
        form.Controls.Add(content);
        form.Controls.Add(side);
        Theme.Apply(form);
        Application.Run(form);
    }
}
