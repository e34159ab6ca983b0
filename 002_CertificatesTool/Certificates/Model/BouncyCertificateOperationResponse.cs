/*
 * Holds a BouncyCastle certificate together with the issuer and subject key pairs behind it.
 */
using Certificates.Model.Request;
using Org.BouncyCastle.X509;

namespace Certificates.Model.Response;

public class BouncyCertificateOperationResponse
{
    public X509Certificate Certificate { get; set; }
    public BouncyCertificateOperationRequest BouncyRequest { get; set; }
}
