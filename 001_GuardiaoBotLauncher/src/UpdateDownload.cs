/*
 * Checks the update server for a signed release manifest and acts only when it is newer than the
 * running build. It then downloads the package into a fresh folder under .updates/downloads,
 * verifies and extracts it, and returns the staged result. PrepareAsync drives the sequence: it
 * calls CleanStaleStages first and uses CopyBounded for both the manifest and the package. All
 * methods share one HttpClient and the full root path fixed in the constructor. Any failure after
 * the stage folder is created removes that folder and rethrows.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

internal sealed class UpdateDownload : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _root;
    private readonly string _publicKey;
    public UpdateDownload(Uri server, string root, string publicKey, HttpMessageHandler? handler = null)
    {
        _root = Path.GetFullPath(root);
        _publicKey = publicKey;
        // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws.
        // The 20 second Timeout applies to each request, and the five-minute token in PrepareAsync
        // bounds the whole run.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
            { BaseAddress = LicenseClient.ValidateServer(server), Timeout = TimeSpan.FromSeconds(20) };
    }

    internal void CleanStaleStages()
    {
        var downloads = Path.Combine(_root, ".updates", "downloads");
        if (!Directory.Exists(downloads) || UpdateInstaller.Pending(_root)) return;
        foreach (var path in Directory.GetDirectories(downloads))
        {
            // Only folders named as 32-digit GUIDs (format N) and last written over an hour ago
            // are removed, so one written 30 minutes ago is kept. Errors are caught per folder, so
            // one locked folder does not stop the loop.
            if (!Guid.TryParseExact(Path.GetFileName(path), "N", out _) ||
                Directory.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddHours(-1)) continue;
            try
            {
                // The folder is deleted only when CheckNoLinks returns without throwing.
                UpdateProtocol.CheckNoLinks(_root, path);
                Directory.Delete(path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }

    public async Task<PreparedUpdate?> PrepareAsync(CancellationToken cancellation,
        IProgress<(string Message, int Percent)>? progress = null)
    {
        try { CleanStaleStages(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        using var response = await _http.GetAsync("api/updates/latest", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // A 404 means no release is published and yields null rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null; response.EnsureSuccessStatusCode();
        using var text = new MemoryStream();
        // The manifest body is capped at 16,384 bytes before it is decoded and verified.
        await CopyBounded(response, text, 16_384, timeout.Token);
        var json = Encoding.UTF8.GetString(text.ToArray());
        var manifest = UpdateProtocol.Verify(json, _publicKey);
        // Returns null unless the signed version is strictly newer than the running one.
        if (ReleaseInfo.Parse(manifest.Version) <= ReleaseInfo.Parse(ReleaseInfo.Current)) return null;
        var failed = Path.Combine(_root, ".updates", "failed-release.txt");
        // A release whose hash matches the recorded failed install is refused for as long as that
        // file holds the same hash.
        if (File.Exists(failed) && File.ReadAllText(failed) == manifest.Sha256) throw new IOException("A instalação desta versão falhou anteriormente. Use Buscar atualização para tentar novamente.");
        var stage = Path.Combine(_root, ".updates", "downloads", Guid.NewGuid().ToString("N"));
        UpdateProtocol.CheckNoLinks(_root, stage);
        Directory.CreateDirectory(stage);
        try
        {
            var zip = Path.Combine(stage, "package.zip");
            progress?.Report(($"Baixando a versão {manifest.Version}…", 0));
            using (var package = await _http.GetAsync($"api/updates/packages/{manifest.Sha256}.zip", HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                package.EnsureSuccessStatusCode();
                using var file = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Progress maps bytes to 0–90%, so 50 MB of a 200 MB package reports 22. Math.Max
                // avoids dividing by a zero Size.
                await CopyBounded(package, file, manifest.Size, timeout.Token, bytes =>
                    progress?.Report(($"Baixando a versão {manifest.Version}…", (int)(bytes * 90 / Math.Max(1, manifest.Size)))));
                file.Flush(true);
            }
            progress?.Report(("Verificando o pacote…", 92));
            UpdateProtocol.VerifyPackage(zip, manifest);
            progress?.Report(("Preparando os arquivos…", 96));
            UpdateProtocol.Extract(zip, Path.Combine(stage, "preview"));
            progress?.Report(($"Versão {manifest.Version} pronta para instalar.", 100));
            // release.json is written only after verification and extraction succeed.
            UpdateProtocol.AtomicText(Path.Combine(stage, "release.json"), json);
            return new PreparedUpdate(manifest, stage);
        }
        catch { UpdateProtocol.CheckNoLinks(_root, stage); Directory.Delete(stage, true); throw; }
    }

    private static async Task CopyBounded(HttpResponseMessage response, Stream target, long limit, CancellationToken cancellation, Action<long>? onBytes = null)
    {
        // Content-Length is checked up front, but the running count below is the real limit
        // because the header can be missing or wrong. The chunk that crosses the limit is never
        // written.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Download excede o limite.");
        using var source = await response.Content.ReadAsStreamAsync(cancellation);
        var buffer = new byte[81920]; long count = 0; int read;
        while ((read = await source.ReadAsync(buffer, cancellation)) != 0)
        {
            count += read;
            if (count > limit) throw new InvalidDataException("Download excede o limite.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellation);
            onBytes?.Invoke(count);
        }
    }
    /// <summary>
    /// Disposing the client also disposes the handler it was built with, including one passed in by
    /// a caller.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
