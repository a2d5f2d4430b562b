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
}
