/*
 * Keeps the license key and session token in per-user DPAPI-encrypted files and keeps the session
 * current with the license server. LicenseClient posts the key, checks the returned token with
 * License.Verify and only then stores the key and token. SessionRenewer calls it in a background
 * loop as the stored session nears expiry, while SessionGate rereads the stored token at most
 * every 500 ms to decide whether the bot may run. ServerMigration maps a retired server address to
 * its replacement, copying the stored key and rewriting the launcher config.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

/// <summary>Unica camada que materializa arquivos de licenca no AppData.</summary>
internal sealed partial class LicenseStore(string directory)
{
    public string SessionPath => Path.Combine(directory, "session.token");
    public string? ReadSession() => ReadProtected(SessionPath);
    public void SaveSession(string token) => SaveProtected(SessionPath, token);
    public void ClearSession() { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
    /// <summary>
    /// There is one key file per server, named by the SHA-256 hex of its absolute URI, so old and
    /// new servers keep separate keys; ServerMigration copies between them.
    /// </summary>
    private string KeyPath(Uri server)
    {
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.AbsoluteUri)));
        return Path.Combine(directory, $"license-{id}.dat");
    }
    public string? ReadKey(Uri server) => ReadProtected(KeyPath(server));
    private static string? ReadProtected(string path)
    {
        if (!File.Exists(path)) return null;
        // Sharing ReadWrite and Delete lets the read proceed while another process holds or
        // replaces the file.
        byte[] cipher; using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { using var ms = new MemoryStream(); fs.CopyTo(ms); cipher = ms.ToArray(); }
        // CurrentUser scope means only the same Windows user can decrypt; corrupt data throws
        // CryptographicException, which the callers here catch.
        var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void SaveKey(Uri server, string key) => SaveProtected(KeyPath(server), key);
    /// <summary>
    /// The plaintext bytes are zeroed even if encryption or writing fails.
    /// </summary>
    private static void SaveProtected(string path, string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        try { WriteAtomic(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}

/// <summary>Bot side: verifies the encrypted session without opening HTTP.</summary>
internal sealed class SessionGate(LicenseStore store, string device, string publicKey)
{
    private SessionPayload? _payload;
    private readonly object _sync = new();
    private long _lastRead = long.MinValue;
    private string _error = "sem sessão";
    public bool IsValid()
    {
        lock (_sync)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
            // long.MinValue forces the first read. After that the token is reread at most every
            // 500 ms of the monotonic clock, so a renewed or cleared session can take up to half a second
            // to be seen.
            if (_lastRead == long.MinValue || now - _lastRead >= 500)
            {
                _lastRead = now;
                // Read or decryption failures count as no session instead of escaping IsValid.
                try { _payload = License.Verify(store.ReadSession(), publicKey, device, out _error); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
                {
                    _payload = null;
                    _error = "Não foi possível ler a sessão.";
                }
            }
            var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (_payload is null)
            {
                return false;
            }
            // Version and expiry are rechecked on every call, even from the cache, since time
            // passes between reads; a malformed MinimumVersion also demands an update.
            if (!ReleaseInfo.Supports(ReleaseInfo.Current, _payload.MinimumVersion))
            {
                _error = "Atualização obrigatória. Abra o Launcher.";
                return false;
            }
            if (epoch >= _payload.SessionExpires || epoch >= _payload.LicenseExpires)
            {
                _error = "Sessão expirada. Renove pelo Launcher.";
                return false;
            }
            return true;
        }
    }
    public string Error { get { lock (_sync) { return _error; } } }
}

/// <summary>Preserves existing users after the permanent server swap.</summary>
internal static class ServerMigration
{
    private static readonly (string Old, string New)[] Known =
    {
        ("https://license-old.example/", "https://license-new.example/")
    };

    /// <summary>
    /// Known retired addresses map to their replacement, and anything else is returned exactly as
    /// given. The key copy and config rewrite are best-effort: their failures are swallowed and the
    /// new address is still returned.
    /// </summary>
    public static string Resolve(string serverUrl, LicenseStore? store = null, string? configPath = null)
    {
        var normal = serverUrl.Trim().TrimEnd('/') + "/";
        foreach (var pair in Known)
        {
            if (!string.Equals(normal, pair.Old, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Copies only when the new server has no key, so an existing key for it is never
                // overwritten.
                if (store is not null && store.ReadKey(new Uri(pair.New)) is null)
                {
                    var oldKey = store.ReadKey(new Uri(pair.Old));
                    if (oldKey is not null) store.SaveKey(new Uri(pair.New), oldKey);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { }
            try
            {
                if (configPath is not null && File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    // Rewrites every "ServerUrl": "..." pair in the raw text without parsing the
                    // JSON.
                    var replaced = System.Text.RegularExpressions.Regex.Replace(json, "\"ServerUrl\"\\s*:\\s*\"[^\"]*\"", "\"ServerUrl\":\"" + pair.New + "\"");
                    if (replaced != json)
                    {
                        // Writing a temp file and then moving it means a failed write leaves the
                        // original config intact.
                        var temp = configPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        File.WriteAllText(temp, replaced, new UTF8Encoding(false));
                        File.Move(temp, configPath, true);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return pair.New;
        }
        return serverUrl;
    }
}

/// <summary>Renews only the encrypted session while the bot is open.</summary>
internal sealed class SessionRenewer(LicenseClient client, LicenseStore store, string device, string publicKey,
    TimeSpan? renewBefore = null, TimeSpan? poll = null) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// By default the session is renewed when under ten minutes remain, and the loop checks every
    /// 30 seconds.
    /// </summary>
    private readonly TimeSpan _renewBefore = renewBefore ?? TimeSpan.FromMinutes(10);
    private readonly TimeSpan _poll = poll ?? TimeSpan.FromSeconds(30);

    /// <summary>
    /// Migration may rewrite this same config and copy the stored key before the address is
    /// validated; a missing file or property, bad JSON or a rejected address gives null.
    /// </summary>
    public static Uri? ServerFromLauncherConfig(string path, LicenseStore? store = null)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var text = document.RootElement.TryGetProperty("ServerUrl", out var value) ? value.GetString() : null;
            return text is null ? null : LicenseClient.ValidateServer(new Uri(ServerMigration.Resolve(text, store, path)));
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UriFormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Returns false when the server refuses the license, or when no valid session remains and
    /// renewal was impossible or failed; network errors and cancellation keep a still-valid session
    /// usable.
    /// </summary>
    public async Task<bool> RenewIfNeededAsync(CancellationToken cancellation = default)
    {
        SessionPayload? current;
        try { current = License.Verify(store.ReadSession(), publicKey, device, out _); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { current = null; }
        var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With the default ten minutes, 900 seconds left skips the server, while 540 seconds left
        // triggers a renewal.
        if (current is not null && current.SessionExpires - epoch > _renewBefore.TotalSeconds)
            return true;
        try
        {
            var key = store.ReadKey(client.Server);
            if (key is null) return current is not null;
            await client.RefreshAsync(key, false, cancellation);
            return true;
        }
        catch (LicenseDeniedException) { return false; }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return current is not null; }
        catch (Exception) { return current is not null; }
    }

    /// <summary>
    /// Each pass swallows errors so the loop survives; Dispose cancels the delay and ends the loop.
    /// </summary>
    public void Start() => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await RenewIfNeededAsync(_stop.Token); } catch (Exception) { }
            try { await Task.Delay(_poll, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    });
    public void Dispose() => _stop.Cancel();
}

/// <summary>
/// UpdateRequiredException derives from this, so renewal treats a required update as a denial.
/// </summary>
internal class LicenseDeniedException(string message) : Exception(message);
internal sealed class UpdateRequiredException() : LicenseDeniedException("Atualização obrigatória. Aguarde a atualização pelo Launcher.");

/// <summary>Client that exchanges the activation key for a signed session.</summary>
internal sealed class LicenseClient : IDisposable
{
    private sealed record SessionReply(string Session);
    private readonly HttpClient _http;
    private readonly LicenseStore _store;
    private readonly string _device;
    private readonly string _publicKey;
    private readonly string _botVersion;
    public Uri Server { get; }

    public LicenseClient(Uri server, LicenseStore store, string device, string publicKey,
        HttpMessageHandler? handler = null, string? botVersion = null)
    {
        Server = ValidateServer(server);
        _store = store; _device = device; _publicKey = publicKey;
        _botVersion = botVersion ?? ReleaseInfo.Current;
        // Redirects are not followed by default; the timeout and the 64 KB buffer bound slow or
        // oversized replies.
        var primary = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        _http = new HttpClient(primary)
        { BaseAddress = Server, Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 65536 };
    }

    public static Uri ValidateServer(Uri uri)
    {
        if (!uri.IsAbsoluteUri || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Use HTTPS para o servidor; HTTP é permitido apenas em localhost.");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    public async Task<SessionPayload> RefreshAsync(string key, bool activate, CancellationToken cancellation = default)
    {
        // The key is normalized before sending so it can be compared with the License field of the
        // returned payload.
        key = key.Trim().ToUpperInvariant();
        if (key.Length == 0 || key.Length > 128) throw new ArgumentException("Informe uma chave de licença válida.");
        using var response = await _http.PostAsJsonAsync(activate ? "api/activate" : "api/session",
            new { Key = key, Device = _device, Version = ReleaseInfo.Current, BotVersion = _botVersion }, cancellation);
        // Clearing the session makes SessionGate stop the bot on its next reread.
        if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired)
        {
            _store.ClearSession();
            throw new UpdateRequiredException();
        }
        // Other failure statuses throw from EnsureSuccessStatusCode and leave the stored session
        // in place.
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            _store.ClearSession();
            throw new LicenseDeniedException("Licença recusada: verifique validade, revogação e vínculo com este computador.");
        }
        response.EnsureSuccessStatusCode();
        SessionReply? reply;
        try { reply = await response.Content.ReadFromJsonAsync<SessionReply>(cancellation); }
        catch (System.Text.Json.JsonException) { _store.ClearSession(); throw new LicenseDeniedException("O servidor retornou uma resposta de licença inválida."); }
        // The token must pass the signature, device and expiry checks and name the key that was
        // sent.
        var session = License.Verify(reply?.Session, _publicKey, _device, out var error);
        if (session is null || !string.Equals(session.License, key, StringComparison.Ordinal))
        {
            _store.ClearSession();
            throw new LicenseDeniedException("Resposta de licença inválida: " + (session is null ? error : "chave diferente"));
        }
        // The key and token are written only after full verification.
        _store.SaveKey(Server, key);
        _store.SaveSession(reply!.Session);
        return session;
    }
    public void Dispose() => _http.Dispose();
}
