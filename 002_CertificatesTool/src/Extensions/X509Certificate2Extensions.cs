/*
 * Helpers for .NET and BouncyCastle certificates: finding a private key of any supported
 * algorithm, pulling the common name out of a subject string, building a JSON response object and
 * testing PFX export.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificatesTool.Data.Response;
using Certificates.Extensions;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Extensions;

public static class X509Certificate2Extensions
{
    /// <summary>
    /// Tries RSA, then DSA, then ECDSA, then ECDH, returning the first key found or null.
    /// </summary>
    public static AsymmetricAlgorithm? GetPrivateKey(this X509Certificate2 c)
    {
        AsymmetricAlgorithm? alg = c.GetRSAPrivateKey();
        if (alg == null)
        {
            alg = c.GetDSAPrivateKey();
            if (alg == null)
            {
                alg = c.GetECDsaPrivateKey();
                if (alg == null)
                {
                    alg = c.GetECDiffieHellmanPrivateKey();
                }
            }
        }

        return alg;
    }

    /// <summary>
    /// Returns the common name from the subject; the certificate's friendly name is not consulted.
    /// </summary>
    public static string GetFriendlyNameOrCommonName(this X509Certificate2 cert)
    {
        return GetCN(cert.Subject);
    }

    /// <summary>
    /// Normalizes ", " to "," and takes the text after CN= up to the next comma, e.g. "CN=web, O=x"
    /// yields "web"; the slash form is tried only if that is empty, and the whole subject is
    /// returned when both are.
    /// </summary>
    private static string GetCN(string subject)
    {
        subject = subject.Replace(", ", ",");
        var subName = subject.SubStringRange("CN=", ",");
        if (!string.IsNullOrEmpty(subName))
        {
            return subName;
        }

        subName = subject.SubStringRange("/CN=", "/");
        if (!string.IsNullOrEmpty(subName))
        {
            return subName;
        }

        return subject;
    }

    public static string GetFriendlyNameOrCommonName(this Org.BouncyCastle.X509.X509Certificate cert) => GetCN(cert.SubjectDN.ToString());

    /// <summary>
    /// Dates go through DateTime.ToString, so their text follows the current culture.
    /// </summary>
    public static CertificateJson ToJson(this Org.BouncyCastle.X509.X509Certificate cert)
    {
        CertificateJson json = new CertificateJson
        {
            PublicKey = cert.GetPublicKey()
                .ToPemString(true),
            SerialNumber = cert.SerialNumber.ToString(),
            SubjectDN = cert.SubjectDN.ToString(),
            IssuerDN = cert.IssuerDN.ToString(),
            SignatureAlgorithmName = cert.SigAlgName,
            SignatureAlgorithmOid = cert.SigAlgOid,
            StartDate = cert.NotBefore.ToString(),
            EndDate = cert.NotAfter.ToString()
        };

        return json;
    }

    /// <summary>
    /// Attempts a real PFX export and treats any exception as not exportable.
    /// </summary>
    public static bool IsPfxExportable(this X509Certificate2 cert)
    {
        try
        {
            cert.Export(X509ContentType.Pfx);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
