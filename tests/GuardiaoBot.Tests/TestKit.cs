// Test helpers: the tests' own P-256 key, a signed release, a per-run user folder and a loopback
// server that answers every request with one status.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestKit
{
    public const string PrivateKey = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgB0AfYN+NrRX8Y9Iq
        h5nwa9zgisdgsJ7m7rZJxrotwYOhRANCAAS7OXPcd3k0IeLsSnD24pM9QXXC3sY4
        7yYH/p5pKhJcj/kzzNGf9Aw+egWrjjdSvMGWT1zEpWO2fjIFjLv18WAy
        -----END PRIVATE KEY-----
        """;
    public const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuzlz3Hd5NCHi7Epw9uKTPUF1wt7G
        OO8mB/6eaSoSXI/5M8zRn/QMPnoFq443UrzBlk9cxKVjtn4yBYy79fFgMg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>License.UserDir follows Mono's config home, so each run keeps its sessions apart.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void IsolateUser() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder());

    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "guardiao-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static ECDsa Key() { var key = ECDsa.Create(); key.ImportFromPem(PrivateKey); return key; }

    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Session(string device, long sessionSeconds = 900, string key = "KEY-1")
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var signer = Key();
        return License.Sign(new SessionPayload(key, device, "Pro", now + 86400, now + sessionSeconds), signer);
    }

    /// <summary>A zip of the given files and its release.json signed with the tests' key.</summary>
    public static (string Json, string Sha256, long Size) Release(string zip, string version, params (string Name, string Text)[] files)
    {
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        var bytes = File.ReadAllBytes(zip);
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        return (SignRelease(new { Version = version, MinimumVersion = "1.0.0", Sha256 = hash, Size = (long)bytes.Length }), hash, bytes.Length);
    }

    public static string SignRelease(object manifest)
    {
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest));
        using var key = Key();
        return JsonSerializer.Serialize(new { Payload = B64(payload), Signature = B64(key.SignData(payload, HashAlgorithmName.SHA256)) });
    }

    public static void Pump(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); (SynchronizationContext.Current as PumpContext)?.Drain(); Thread.Sleep(20); }
    }
}

/// <summary>
/// Resumes a form's awaits on the test's thread, as Application.Run does; Pump drains them. Mono's
/// WindowsFormsSynchronizationContext posts to the thread that first used it, which may be another
/// test's, so the form tests turn its AutoInstall off and set this one.
/// </summary>
internal sealed class PumpContext : SynchronizationContext
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();
    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
    public void Drain() { while (_posted.TryDequeue(out var item)) item.Callback(item.State); }
}

/// <summary>A 127.0.0.1 listener on a free port; answer gives each request's status and body.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Uri Url { get; }

    public TestServer(Func<HttpListenerRequest, (int Status, byte[] Body)> answer)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Url.AbsoluteUri);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var (status, body) = answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    /// <summary>POST answers post, GET answers get, both with no body.</summary>
    public TestServer(int post, int get) : this(r => (r.HttpMethod == "POST" ? post : get, new byte[0])) { }

    public void Dispose() => _listener.Close();
}
