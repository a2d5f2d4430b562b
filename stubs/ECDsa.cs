/*
 * Stand-in for System.Security.Cryptography.ECDsa, in the global namespace so that both License
 * classes and UpdateProtocol pick it up unchanged: net48 has no ImportFromPem and Mono's
 * ECDsa.Create() throws NotImplementedException. It holds only the members those callers use and
 * does the real work through BouncyCastle: NIST P-256 keys read from PEM, SHA-256, and signatures
 * in the 64-byte r||s form that .NET's SignData gives.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

public sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? _public, _private;

    public static ECDsa Create() => new();

    /// <summary>Reads a public key PEM, or a private key PEM (PKCS#8 or SEC1) for signing.</summary>
    public void ImportFromPem(string pem)
    {
        switch (new PemReader(new StringReader(pem)).ReadObject())
        {
            case AsymmetricCipherKeyPair pair: _private = pair.Private; _public = pair.Public; break;
            case AsymmetricKeyParameter { IsPrivate: true } key: _private = key; break;
            case AsymmetricKeyParameter key: _public = key; break;
            default: throw new CryptographicException("Chave PEM não reconhecida.");
        }
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hash)
    {
        var signer = Signer(hash, true, _private);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash)
    {
        var signer = Signer(hash, false, _public);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    private static ISigner Signer(HashAlgorithmName hash, bool sign, AsymmetricKeyParameter? key)
    {
        if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Só SHA-256 é usado.");
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(sign, key ?? throw new CryptographicException("Chave não importada."));
        return signer;
    }

    public void Dispose() { }
}
