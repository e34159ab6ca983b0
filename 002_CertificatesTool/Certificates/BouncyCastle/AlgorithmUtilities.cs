using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Security;

namespace Certificates.BouncyCastle;

/// <summary>
/// PEM encryption is named ALG-MODE, e.g. AES_256-CFB; every pair listed here encrypts and reads
/// back with BouncyCastle's PEM writer and reader, and openssl 3 reads it without legacy ciphers.
/// </summary>
public static class PemAlgorithmUtilities
{
    public static string[] Algorithms { get; } = ["AES_128", "AES_192", "AES_256", "DES_EDE3"];

    public static string[] Modes { get; } = ["CBC", "CFB", "OFB"];

    /// <summary>
    /// BouncyCastle (and openssl) know the names with dashes only, e.g. AES-256-CFB.
    /// </summary>
    public static string ToDekAlgorithmName(string algorithm) => algorithm.Trim().Replace('_', '-').ToUpperInvariant();
}

public static class CipherAlgorithmUtilities
{
    /// <summary>
    /// Block cipher names with their object identifiers.
    /// </summary>
    public static IDictionary<string, string> AlgorithmsOidsPairs { get; } = new Dictionary<string, string>
    {
        ["AES-128-CBC"] = NistObjectIdentifiers.IdAes128Cbc.Id,
        ["AES-192-CBC"] = NistObjectIdentifiers.IdAes192Cbc.Id,
        ["AES-256-CBC"] = NistObjectIdentifiers.IdAes256Cbc.Id,
        ["DES-CBC"] = OiwObjectIdentifiers.DesCbc.Id,
        ["DES-EDE3-CBC"] = PkcsObjectIdentifiers.DesEde3Cbc.Id,
    };
}

public static class SignatureAlgorithmUtilities
{
    /// <summary>
    /// Signature algorithms by BouncyCastle's name, other algorithms (e.g. a public key's) by the
    /// system's friendly name.
    /// </summary>
    public static bool TryGetAlgoritmName(string oid, out string name)
    {
        name = SignerUtilities.GetEncodingName(new DerObjectIdentifier(oid));
        if (string.IsNullOrEmpty(name))
        {
            name = new System.Security.Cryptography.Oid(oid).FriendlyName;
        }

        return !string.IsNullOrEmpty(name);
    }
}
