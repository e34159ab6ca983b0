/*
 * Answers questions about a .NET X509Certificate2. Alternative names and the private key go
 * through the certificate's BouncyCastle form from Convert, so they reuse the BouncyCastle-side
 * parsing and key types.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Certificates.Extensions;

/// <summary>
/// Queries of .NET's X509Certificate2.
/// </summary>
public static class WinCertificateExtensions
{
    public static bool IsCa(this X509Certificate2 cert)
    {
        return cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority);
    }

    /// <summary>
    /// Only the raw encoded names are compared; no signature is checked, unlike the
    /// BouncyCastle-side IsSelfSigned.
    /// </summary>
    public static bool IsSelfSigned(this X509Certificate2 cert) => cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);

    public static IEnumerable<string> GetAlternativeNames(this X509Certificate2 cert)
    {
        return cert.Convert().GetAlternativeNamesAsGeneralNames().Select(x => x.ToStringByGeneralName());
    }

    /// <summary>
    /// The private key as a BouncyCastle pair; false when the certificate has none or it cannot be
    /// exported.
    /// </summary>
    public static bool TryGetPrivateKey(this X509Certificate2 cert, out AsymmetricCipherKeyPair keyPair)
    {
        keyPair = null;
        try
        {
            // RSA is tried first, then ECDSA, then DSA, and the first key found is used.
            AsymmetricAlgorithm key = (AsymmetricAlgorithm)cert.GetRSAPrivateKey() ?? (AsymmetricAlgorithm)cert.GetECDsaPrivateKey() ?? cert.GetDSAPrivateKey();
            if (key == null)
            {
                return false;
            }

            // The public half comes from the certificate and the private half from a PKCS#8
            // export. A key that cannot be exported makes the export throw a
            // CryptographicException, which the catch below turns into false.
            keyPair = new AsymmetricCipherKeyPair(cert.Convert().GetPublicKey(), PrivateKeyFactory.CreateKey(key.ExportPkcs8PrivateKey()));
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
