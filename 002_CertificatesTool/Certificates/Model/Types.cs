namespace Certificates.Model.Types;

/// <summary>
/// The nine X.509 key usages; the values are the bits of the KeyUsage extension, as BouncyCastle
/// and .NET number them.
/// </summary>
[Flags]
public enum CertificateKeyUsage
{
    EncipherOnly = 1,
    CrlSign = 2,
    KeyCertSign = 4,
    KeyAgreement = 8,
    DataEncipherment = 16,
    KeyEncipherment = 32,
    NonRepudiation = 64,
    DigitalSignature = 128,
    DecipherOnly = 32768
}

[Flags]
public enum CertificateExtendedKeyUsage
{
    ServerAuthentication = 1,
    ClientAuthentication = 2,
    CodeSigning = 4,
    EmailProtection = 8,
    TimeStamping = 16,
    OcspSigning = 32
}

public enum CertificatePurpose
{
    ClientAndServer
}
