/*
 * Builds and checks session tokens of the form payload.signature, both parts base64url, where the
 * signature is ECDSA with SHA-256 over the exact serialized payload bytes. Sign turns a
 * SessionPayload into a token with a private key. Verify checks the signature with a PEM public
 * key before parsing, then checks the device binding and both expiry times. DeviceId supplies the
 * device string that Verify compares against the payload.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
public sealed record SessionPayload(string License, string Device, string Plan,
    long LicenseExpires, long SessionExpires, string MinimumVersion = "0.0.0");
/// <summary>
/// Lado do cliente: confere a assinatura da sessão contra a chave pública embutida.
/// Política fail-closed: sem sessão válida, o bot não roda.
/// </summary>
public static class License
{
    public const int SessionMinutes = 15;

    /// <summary>Chave pública do servidor.</summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE937HhRnRIAD3AbEhNAdz7lIWSvz2
        wfLWtQ7khpvQii1Ap6Iud81Pn/pofkQCyjwFdPeMSTY6Kpa7sMqv0XU75A==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Per-user folder under the roaming application data directory; SessionFile names the token
    /// inside it.
    /// </summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FutureBot");
    public static string SessionFile => Path.Combine(UserDir, "session.token");

    /// <summary>
    /// Returns 64 lowercase hex characters: the SHA-256 of a fixed prefix plus the registry
    /// MachineGuid, or of the prefix plus the machine name when that value is missing or not a
    /// string.
    /// </summary>
    public static string DeviceId()
    {
        var mid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                  ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("FutureBot|" + mid))).ToLowerInvariant();
    }

    // Serializa o payload UMA vez e assina exatamente esses bytes — o cliente NUNCA
    // re-serializa, então não há ambiguidade entre os dois lados.
    public static string Sign(SessionPayload p, ECDsa privateKey)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(p);
        var sig = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return B64(payloadBytes) + "." + B64(sig);
    }

    /// Confere e devolve o payload; null = sem sessão / inválida / expirada.
    public static SessionPayload? Verify(string? token, string publicKeyPem,
                                         string device, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(token)) { error = "sem sessão"; return null; }
        if (string.IsNullOrWhiteSpace(publicKeyPem)) { error = "chave pública não configurada"; return null; }

        // A well-formed token has exactly one dot; none or several give the generic
        // invalid-session error.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) { error = "sessão inválida"; return null; }

        try
        {
            var payloadBytes = UnB64(parts[0]);
            var sigBytes     = UnB64(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256))
                { error = "assinatura inválida"; return null; }

            // Só depois de confere a assinatura dos BYTES BRUTOS deserializa.
            var p   = JsonSerializer.Deserialize<SessionPayload>(payloadBytes)!;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Device binding is checked before expiry, and both expiry checks use >=, so a session
            // is already rejected in the second it expires.
            if (p.Device != device)     { error = "sessão de outro computador"; return null; }
            if (now >= p.SessionExpires) { error = "sessão expirada"; return null; }
            if (now >= p.LicenseExpires) { error = "licença vencida"; return null; }
            return p;
        }
        catch (Exception e) { error = "sessão inválida: " + e.Message; return null; }
    }

    // base64url sem padding.
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Restores the standard alphabet and the padding B64 stripped: a 6-character part gets (4 - 6
    /// % 4) % 4 = 2 '=' characters, and a multiple of four gets none. Malformed input throws
    /// FormatException, which Verify's catch turns into an invalid-session error.
    /// </summary>
    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
