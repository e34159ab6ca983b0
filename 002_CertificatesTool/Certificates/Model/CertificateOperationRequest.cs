using Certificates.Model.Types;
using Org.BouncyCastle.Crypto;

namespace Certificates.Model.Request;

/// <summary>
/// What a certificate or a signing request is to be made of; dates, names and usages come from
/// the command line.
/// </summary>
public class CertificateOperationRequest
{
    public CertificateOperationRequest()
    {
    }

    /// <summary>
    /// ClientAndServer asks for both server and client authentication.
    /// </summary>
    public CertificateOperationRequest(CertificatePurpose purpose)
    {
        if (purpose == CertificatePurpose.ClientAndServer)
        {
            ExtendedKeyUsage = CertificateExtendedKeyUsage.ServerAuthentication | CertificateExtendedKeyUsage.ClientAuthentication;
        }
    }

    public DateTime StartDate { get; set; }
    public DateTime Expiration { get; set; }
    public bool IsCACertificate { get; set; }
    public string Subject { get; set; }
    public string CertificateKeyFile { get; set; }
    public string CertificateFile { get; set; }
    public string SigningAlgorithm { get; set; }
    public int? KeyLength { get; set; }
    public CertificateKeyUsage KeyUsage { get; set; }
    public CertificateExtendedKeyUsage ExtendedKeyUsage { get; set; }
    public string[] AlternativeNames { get; set; }
}

/// <summary>
/// The key pairs a certificate was made with; for a self-signed certificate both are the same.
/// </summary>
public class BouncyCertificateOperationRequest
{
    public AsymmetricCipherKeyPair IssuerKeyPair { get; set; }
    public AsymmetricCipherKeyPair SubjectKeyPair { get; set; }
}
