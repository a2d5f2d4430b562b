// The launcher window as Main builds it, against a loopback server named in launcher.json.
using System.Reflection;

public class LauncherTests
{
    private static T Part<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static LauncherForm Form(Uri server)
    {
        var config = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        File.WriteAllText(config, $"{{\"ServerUrl\":\"{server}\",\"BotPath\":\"bot.exe\"}}");
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new PumpContext());
        return new LauncherForm(new LauncherSettings(server.AbsoluteUri, "bot.exe"));
    }

    [Fact]
    public void WithoutSessionTheBotStaysClosedAndTheKeyIsAsked()
    {
        new LicenseStore(License.UserDir).ClearSession();
        using var server = new TestServer(403, 404);
        using var form = Form(server.Url);
        Assert.False(Part<EmeraldButton>(form, "_open").Enabled);
        Assert.Equal("Informe sua chave de licença para começar.", Part<Label>(form, "_status").Text);
    }

    [Fact]
    public void RefusedActivationIsShownAndClearsTheStoredSession()
    {
        using var server = new TestServer(403, 404);
        var store = new LicenseStore(License.UserDir);
        store.SaveSession(TestKit.Session(License.DeviceId()));
        using var form = Form(server.Url);
        form.Show();
        TestKit.Pump(() => Part<GoldButton>(form, "_check").Enabled);
        Part<TextBox>(form, "_key").Text = "abcd-1234";
        Part<GoldButton>(form, "_activate").PerformClick();
        var status = Part<Label>(form, "_status");
        TestKit.Pump(() => status.Text.StartsWith("Licença recusada"));
        Assert.StartsWith("Licença recusada", status.Text);
        Assert.False(File.Exists(store.SessionPath));
        Assert.False(Part<EmeraldButton>(form, "_open").Enabled);
    }

    [Fact]
    public void NoPublishedReleaseReportsTheCurrentVersion()
    {
        using var server = new TestServer(403, 404);
        using var form = Form(server.Url);
        form.Show();
        var text = Part<Label>(form, "_updateText");
        TestKit.Pump(() => text.Text.StartsWith("O Launcher está atualizado"));
        Assert.Equal("O Launcher está atualizado (versão 1.0.0).", text.Text);
        Assert.True(Part<GoldButton>(form, "_check").Enabled);
    }

    [Fact]
    public void HeroFadesTheFigureAndKeepsItsTransparentAreas()
    {
        var artwork = (Dictionary<string, Image>)typeof(Brand).GetField("Artwork", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Brand.Art("brand-hero");
        var kept = artwork["brand-hero"];
        var figure = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(figure)) g.FillRectangle(Brushes.Silver, 50, 0, 50, 100);
        artwork["brand-hero"] = figure;
        try
        {
            // 108x200: the figure is 100x131 at (4,34), its left half transparent, its top row fully faded.
            using var hero = new LauncherHero { Size = new Size(108, 200) };
            using var composed = (Bitmap)typeof(LauncherHero).GetMethod("Compose", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hero, null)!;
            Assert.Equal(composed.GetPixel(1, 100), composed.GetPixel(14, 100));
            Assert.Equal(composed.GetPixel(1, 34), composed.GetPixel(90, 34));
            Assert.NotEqual(composed.GetPixel(1, 100), composed.GetPixel(90, 100));
        }
        finally { artwork["brand-hero"] = kept; figure.Dispose(); }
    }
}
