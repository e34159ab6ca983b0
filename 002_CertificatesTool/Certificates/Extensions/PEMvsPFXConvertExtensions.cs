using System.Security.Cryptography.X509Certificates;
using Certificates.CertificateGenerators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Certificates.Extensions;

/// <summary>
/// Converts between BouncyCastle's and .NET's forms of a certificate, the private key included.
/// </summary>
public static class PEMvsPFXConvertExtensions
{
    /// <summary>
    /// The friendly name is set on Windows only; elsewhere X509Certificate2 cannot take one.
    /// </summary>
    public static X509Certificate2 Convert(this X509Certificate bCert, AsymmetricCipherKeyPair keyPair, string friendlyName, IPasswordFinder password)
    {
        X509Certificate2 cert;
        if (keyPair == null)
        {
            cert = X509CertificateLoader.LoadCertificate(bCert.GetEncoded());
        }
        else
        {
            var pkcs12 = BouncyCertificateExtensions.ToPkcs12(bCert, keyPair.Private, null, friendlyName ?? bCert.SubjectDN.GetCN(), password);
            var pwd = password?.GetPassword();
            cert = X509CertificateLoader.LoadPkcs12(pkcs12, pwd == null ? string.Empty : new string(pwd), X509KeyStorageFlags.Exportable);
        }

        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(friendlyName))
        {
            cert.FriendlyName = friendlyName;
        }

        return cert;
    }

    public static X509Certificate Convert(this X509Certificate2 cert) => new X509CertificateParser().ReadCertificate(cert.RawData);

    /// <summary>
    /// A key alone has no X509Certificate2 form, so it is carried by a certificate of its own
    /// (subject CN=friendly name) signed by the key.
    /// </summary>
    public static X509Certificate2 Convert(this AsymmetricCipherKeyPair keyPair, string friendlyName, IPasswordFinder password)
    {
        var name = new X509Name($"CN={friendlyName}");
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.Date);
        generator.SetNotAfter(DateTime.UtcNow.Date.AddDays(1));
        generator.SetPublicKey(keyPair.Public);
        var algorithm = CertificateUtils.DefaultSigningAlgorithmFor(keyPair.Private);
        var bCert = generator.Generate(new Asn1SignatureFactory(algorithm, keyPair.Private, new SecureRandom()));
        return bCert.Convert(keyPair, friendlyName, password);
    }
}
