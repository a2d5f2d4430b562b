// Sessions signed with the tests' own key, as the server signs them, read back by the bot's gate
// and fetched by the launcher's client.
using System.Text;

public class LicenseTests
{
    private const string Device = "device-1";

    private static LicenseStore Store() => new(TestKit.Folder());

    [Fact]
    public void GateAcceptsOnlyASignedCurrentSessionForThisDevice()
    {
        var store = Store();
        var gate = new SessionGate(store, Device, TestKit.PublicKey);
        Assert.False(gate.IsValid());
        Assert.Equal("sem sessão", gate.Error);

        store.SaveSession(TestKit.Session(Device));
        Assert.True(new SessionGate(store, Device, TestKit.PublicKey).IsValid());

        var other = new SessionGate(store, "device-2", TestKit.PublicKey);
        Assert.False(other.IsValid());
        Assert.Equal("sessão de outro computador", other.Error);

        var realKey = new SessionGate(store, Device, License.PublicKeyPem);
        Assert.False(realKey.IsValid());
        Assert.Equal("assinatura inválida", realKey.Error);

        store.SaveSession(TestKit.Session(Device, sessionSeconds: 0));
        var expired = new SessionGate(store, Device, TestKit.PublicKey);
        Assert.False(expired.IsValid());
        Assert.Equal("sessão expirada", expired.Error);

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var key = TestKit.Key();
        Assert.Null(License.Verify(License.Sign(new SessionPayload("K", Device, "Pro", now, now + 900), key), TestKit.PublicKey, Device, out var lapsed));
        Assert.Null(License.Verify("a.b.c", TestKit.PublicKey, Device, out var dots));
        Assert.Equal(("licença vencida", "sessão inválida"), (lapsed, dots));
    }

    [Fact]
    public void GateDemandsAnUpdateWhenTheSessionNeedsANewerBot()
    {
        var store = Store();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var key = TestKit.Key();
        store.SaveSession(License.Sign(new SessionPayload("K", Device, "Pro", now + 900, now + 900, "9.0.0"), key));
        var gate = new SessionGate(store, Device, TestKit.PublicKey);
        Assert.False(gate.IsValid());
        Assert.Equal("Atualização obrigatória. Abra o Launcher.", gate.Error);
    }

    [Fact]
    public async Task ClientStoresKeyAndSessionOnlyAfterAVerifiedReply()
    {
        var token = TestKit.Session(Device, key: "ABCD-1");
        using var server = new TestServer(_ => (200, Encoding.UTF8.GetBytes($"{{\"Session\":\"{token}\"}}")));
        var store = Store();
        using var client = new LicenseClient(server.Url, store, Device, TestKit.PublicKey);
        var session = await client.RefreshAsync(" abcd-1 ", true);
        Assert.Equal("ABCD-1", session.License);
        Assert.Equal("ABCD-1", store.ReadKey(server.Url));
        Assert.Null(store.ReadKey(new Uri("https://license-new.example/")));
        Assert.Equal(token, store.ReadSession());

        using var wrongKey = new LicenseClient(server.Url, store, Device, TestKit.PublicKey);
        var denied = await Assert.ThrowsAsync<LicenseDeniedException>(() => wrongKey.RefreshAsync("OTHER", true));
        Assert.Equal("Resposta de licença inválida: chave diferente", denied.Message);
        Assert.Null(store.ReadSession());
    }

    [Fact]
    public async Task ClientClearsTheSessionOnUpgradeRequiredButKeepsItOnServerErrors()
    {
        var store = Store();
        using (var failing = new TestServer(500, 404))
        using (var client = new LicenseClient(failing.Url, store, Device, TestKit.PublicKey))
        {
            store.SaveSession("token");
            await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshAsync("K", false));
            Assert.Equal("token", store.ReadSession());
        }
        using var upgrade = new TestServer(426, 404);
        using var old = new LicenseClient(upgrade.Url, store, Device, TestKit.PublicKey);
        await Assert.ThrowsAsync<UpdateRequiredException>(() => old.RefreshAsync("K", false));
        Assert.Null(store.ReadSession());
        await Assert.ThrowsAsync<ArgumentException>(() => old.RefreshAsync("  ", true));
    }

    [Fact]
    public async Task RenewerSkipsTheServerWhileTheSessionLastsAndFailsWhenRefused()
    {
        var store = Store();
        using var server = new TestServer(403, 404);
        using var client = new LicenseClient(server.Url, store, Device, TestKit.PublicKey);
        store.SaveKey(client.Server, "K");
        store.SaveSession(TestKit.Session(Device, sessionSeconds: 900));
        Assert.True(await new SessionRenewer(client, store, Device, TestKit.PublicKey).RenewIfNeededAsync());
        store.SaveSession(TestKit.Session(Device, sessionSeconds: 540));
        Assert.False(await new SessionRenewer(client, store, Device, TestKit.PublicKey).RenewIfNeededAsync());
        Assert.Null(store.ReadSession());
    }

    [Fact]
    public void LauncherConfigMigratesTheRetiredServerAndRefusesPlainHttpElsewhere()
    {
        var folder = TestKit.Folder();
        var store = new LicenseStore(folder);
        var config = Path.Combine(folder, "launcher.json");
        store.SaveKey(new Uri("https://license-old.example/"), "OLD-KEY");
        File.WriteAllText(config, "{\"ServerUrl\":\"https://license-old.example\",\"BotPath\":\"b.exe\"}");
        Assert.Equal(new Uri("https://license-new.example/"), SessionRenewer.ServerFromLauncherConfig(config, store));
        Assert.Contains("\"ServerUrl\":\"https://license-new.example/\"", File.ReadAllText(config));
        Assert.Equal("OLD-KEY", store.ReadKey(new Uri("https://license-new.example/")));

        File.WriteAllText(config, "{\"ServerUrl\":\"http://license.example/\"}");
        Assert.Null(SessionRenewer.ServerFromLauncherConfig(config, store));
        File.WriteAllText(config, "{\"ServerUrl\":\"http://127.0.0.1:8765\"}");
        Assert.Equal(new Uri("http://127.0.0.1:8765/"), SessionRenewer.ServerFromLauncherConfig(config, store));
    }

    [Fact]
    public void VersionsAndPidsAreReadStrictly()
    {
        Assert.Throws<InvalidDataException>(() => ReleaseInfo.Parse("1.2"));
        Assert.Throws<InvalidDataException>(() => ReleaseInfo.Parse("1.2.3-beta"));
        Assert.False(ReleaseInfo.Supports("1.0.0", "bad"));
        Assert.True(ReleaseInfo.Supports(null, "0.0.0"));
        Assert.Equal(42, ClientInstance.ParsePid(new[] { "--pid", "-1", "--pid", "42" }));
        Assert.Equal(0, ClientInstance.ParsePid(new[] { "--pid" }));
        Assert.True(DiskSpace.IsFull(new IOException("full", unchecked((int)0x80070070))));
        Assert.False(DiskSpace.IsFull(new IOException("other")));
    }
}
