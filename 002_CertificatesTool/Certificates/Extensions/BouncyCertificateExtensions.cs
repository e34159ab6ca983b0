using System.Net;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Certificates.Extensions;

/// <summary>
/// Queries and file output of BouncyCastle certificates.
/// </summary>
public static class BouncyCertificateExtensions
{
    /// <summary>
    /// True when the certificate is valid over the whole period.
    /// </summary>
    public static bool IsValidInRange(this X509Certificate cert, DateTime from, DateTime to)
    {
        return cert.NotBefore.ToUniversalTime() <= from.ToUniversalTime() && cert.NotAfter.ToUniversalTime() >= to.ToUniversalTime();
    }

    public static bool IsCA(this X509Certificate cert) => cert.GetBasicConstraints() != -1;

    /// <summary>
    /// Issued to itself and signed by its own key.
    /// </summary>
    public static bool IsSelfSigned(this X509Certificate cert)
    {
        if (!cert.IssuerDN.Equivalent(cert.SubjectDN))
        {
            return false;
        }

        try
        {
            cert.Verify(cert.GetPublicKey());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// SHA-1 of the encoded certificate in upper-case hex, as Windows shows it.
    /// </summary>
    public static string GetThumbprint(this X509Certificate cert) => Convert.ToHexString(SHA1.HashData(cert.GetEncoded()));

    public static string GetRawData(this X509Certificate cert) => Convert.ToBase64String(cert.GetEncoded());

    public static string GetSerialAsHex(this X509Certificate cert) => cert.SerialNumber.ToString(16).ToUpperInvariant();

    public static GeneralName[] GetAlternativeNamesAsGeneralNames(this X509Certificate cert)
    {
        var extension = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
        if (extension == null)
        {
            return [];
        }

        return GeneralNames.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension)).GetNames();
    }

    public static string ToStringByGeneralName(this GeneralName name)
    {
        switch (name.TagNo)
        {
            case GeneralName.IPAddress:
                return new IPAddress(Asn1OctetString.GetInstance(name.Name).GetOctets()).ToString();
            case GeneralName.DirectoryName:
                return X509Name.GetInstance(name.Name).ToString();
            default:
                return name.Name is IAsn1String text ? text.GetString() : name.Name.ToString();
        }
    }

    /// <summary>
    /// Each certificate must be signed by the next one; the last one by itself when it is
    /// self-signed (otherwise its issuer is not in the list).
    /// </summary>
    public static bool TryVerifyChain(this IList<X509Certificate> chain)
    {
        try
        {
            for (int i = 0; i < chain.Count; i++)
            {
                if (i + 1 < chain.Count)
                {
                    chain[i].Verify(chain[i + 1].GetPublicKey());
                }
                else if (chain[i].IssuerDN.Equivalent(chain[i].SubjectDN))
                {
                    chain[i].Verify(chain[i].GetPublicKey());
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The certificate, then the rest of the chain, then the private key (encrypted when a
    /// password and an algorithm are given).
    /// </summary>
    public static void SavePEM(this X509Certificate cert, string file, ICollection<X509Certificate> chain, AsymmetricKeyParameter privateKey, IPasswordFinder password, string algorithm)
    {
        using var writer = new StreamWriter(file, append: false);
        foreach (var c in WithChain(cert, chain))
        {
            PEMFileExtensions.WritePem(writer, c, null, null);
        }

        if (privateKey != null)
        {
            PEMFileExtensions.WritePem(writer, privateKey, password, algorithm);
        }
    }

    public static void StorePFX(this X509Certificate cert, string file, AsymmetricKeyParameter privateKey, ICollection<X509Certificate> chain, IPasswordFinder password)
    {
        var data = ToPkcs12(cert, privateKey, chain, cert.SubjectDN.GetCN(), password);
        File.WriteAllBytes(file, data);
    }

    /// <summary>
    /// PKCS#12 with the key (when given) and the chain; certificates are encrypted with 3DES,
    /// which openssl 3 and .NET read without legacy providers.
    /// </summary>
    internal static byte[] ToPkcs12(X509Certificate cert, AsymmetricKeyParameter privateKey, ICollection<X509Certificate> chain, string alias, IPasswordFinder password)
    {
        var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        var entries = WithChain(cert, chain).Select(c => new X509CertificateEntry(c)).ToArray();
        if (privateKey != null)
        {
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(privateKey), entries);
        }
        else
        {
            for (int i = 0; i < entries.Length; i++)
            {
                store.SetCertificateEntry(i == 0 ? alias : $"{entries[i].Certificate.SubjectDN.GetCN()} ({i})", entries[i]);
            }
        }

        using var stream = new MemoryStream();
        store.Save(stream, password?.GetPassword() ?? [], new SecureRandom());
        return stream.ToArray();
    }

    private static IEnumerable<X509Certificate> WithChain(X509Certificate cert, ICollection<X509Certificate> chain)
    {
        return new[] { cert }.Concat(chain ?? []).Distinct(new X509CertificateEqualityComparer());
    }
}

public class X509CertificateEqualityComparer : IEqualityComparer<X509Certificate>
{
    public bool Equals(X509Certificate x, X509Certificate y) => x is null ? y is null : x.Equals(y);

    public int GetHashCode(X509Certificate obj) => obj.GetHashCode();
}
