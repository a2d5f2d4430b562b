/*
 * Checks signed session tokens on the client and parses release version strings. Sign serializes a
 * SessionPayload to JSON and signs those exact bytes. Verify splits the token, checks the ECDSA
 * SHA-256 signature over the decoded payload bytes with the given PEM key, and only then parses
 * the payload and checks the device id and both expiry times against the current UTC Unix time.
 * ReleaseInfo compares strict major.minor.patch versions, and any string that fails to parse
 * counts as unsupported.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FutureBotLauncher;

/// Verificação da sessão no cliente.
///
/// <para>Formato do token: base64url(payload) + "." + base64url(assinatura dos bytes do payload).</para>
public sealed record SessionPayload(
    string License,
    string Device,
    string Plan,
    long LicenseExpires,
    long SessionExpires,
    string MinimumVersion = "0.0.0");

public static class License
{
    public const int SessionMinutes = 15;

    /// <summary>
    /// PEM text in the form ImportFromPem reads, with lines joined by newline characters; the
    /// updater also receives it as the key for its manifest check.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE937HhRnRIAD3AbEhNAdz7lIWSvz2\n" +
        "wfLWtQ7khpvQii1Ap6Iud81Pn/pofkQCyjwFdPeMSTY6Kpa7sMqv0XU75A==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Per-user roaming application-data folder, and SessionFile is placed directly inside it.
    /// </summary>
    public static string UserDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FutureBot");

    public static string SessionFile => System.IO.Path.Combine(UserDir, "session.token");

    /// Id estável desta máquina: hash do MachineGuid. A licença prende a ele.
    public static string DeviceId()
    {
        // Falls back to the machine name when the registry value is missing or not a string, so in
        // that case the id changes if the computer is renamed.
        var guid = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            ?? Environment.MachineName;
        // The fixed prefix is hashed together with the GUID, so the result differs from a plain
        // hash of the GUID; the output is always 64 lowercase hex characters.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("FutureBot|" + guid));
        return (Convert.ToHexString(hash)).ToLowerInvariant();
    }


    /// <summary>
    /// Serializes once and signs those same bytes, so verification must check the signature over
    /// the decoded bytes before parsing them, not over JSON serialized again.
    /// </summary>
    public static string Sign(SessionPayload p, ECDsa privateKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(p);
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256);
        return B64(json) + "." + B64(sig);
    }

    /// Verifica assinatura, device e expiração do servidor. Devolve null se inválido.
    public static SessionPayload? Verify(string? token, string? publicKeyPem, string device, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(token)) { error = "sem sessão"; return null; }
        if (string.IsNullOrWhiteSpace(publicKeyPem)) { error = "chave pública não configurada"; return null; }
        // Exactly one dot is allowed, so a token with no dot or with more than two segments is
        // rejected before any decoding.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) { error = "sessão inválida"; return null; }
        try
        {
            var json = UnB64(parts[0]);
            var sig = UnB64(parts[1]);
            using var pub = ECDsa.Create();
            pub.ImportFromPem(publicKeyPem);
            if (!pub.VerifyData(json, sig, HashAlgorithmName.SHA256)) { error = "assinatura inválida"; return null; }
            // A payload that is the JSON literal null deserializes to null, so the next member
            // access throws and the catch reports it as an invalid session.
            var p = JsonSerializer.Deserialize<SessionPayload>(json)!;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (p.Device != device) { error = "sessão de outro computador"; return null; }
            // Both expiry checks use >=, so a token is already rejected during the exact second
            // its Unix timestamp is reached.
            if (now >= p.SessionExpires) { error = "sessão expirada"; return null; }
            if (now >= p.LicenseExpires) { error = "licença vencida"; return null; }
            return p;
        }
        catch (Exception e) { error = "sessão inválida: " + e.Message; return null; }
    }

    /// <summary>
    /// URL-safe base64 without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
    /// dropped.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64 removes: a 6-character segment gets (4 - 6 % 4) % 4 = 2
        // '=' to reach 8, while an 8-character one gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

internal static class ReleaseInfo
{
    public static string Current
    {
        get
        {
            var v = typeof(ReleaseInfo).Assembly.GetName().Version;
            // An assembly version given with only two parts has Build -1, which is shown as 0, so
            // 1.2 reads as 1.2.0; any revision is dropped.
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public static Version Parse(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32 || !Version.TryParse(value, out var v) ||
            v.Build < 0 || v.Revision >= 0 || value != $"{v.Major}.{v.Minor}.{v.Build}")
            throw new System.IO.InvalidDataException("Versão deve usar major.minor.patch, sem sufixos.");
        return v;
    }

    public static bool Supports(string? version, string? minimum)
    {
        // A null version is treated as 0.0.0, but a null or malformed minimum throws in Parse and
        // yields false, as does a malformed version.
        try { return Parse(version ?? "0.0.0") >= Parse(minimum); }
        catch (System.IO.InvalidDataException) { return false; }
    }
}

/// <summary>
/// Release description read from release.json; the updater requires Version to be newer than the
/// running build and writes Sha256 to failed-release.txt when an update fails.
/// </summary>
internal sealed record ReleaseManifest(string Version, string MinimumVersion, string Sha256, long Size);
