/*
 * Enumerations for certificate handling; FileCertificateType member names appear verbatim as
 * allowed --outputtype values in help.
 */
namespace CertificatesTool.Data
{
    public enum FileCertificateType
    {
        Pfx,
        Pem
    }
    public enum FileFormat
    {
        WinCertificate,
        WinPrivateKey,
        BCertificate,
        BPrivateKey,
        CSR
    }

    public enum InfoView
    {
        Default,
        OpenSsl,
        Microsoft
    }
}
