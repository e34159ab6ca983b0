/*
 * Builds X.509 material with BouncyCastle from a CertificateOperationRequest: a self-signed
 * certificate with a fresh key pair, a PKCS#10 request, or a certificate issued for such a request
 * under an issuer's key. The requested extensions are built once by CreateExtensions as an
 * X509Extensions set. That set is either copied straight into a certificate generator or wrapped
 * in the request's extensionRequest attribute, from which SignCertificate reads it back. Signature
 * names come from ResolveSigningAlgorithm or from the key type. One shared SecureRandom feeds key
 * generation, serial numbers and signatures.
 */
using Certificates.Model.Request;
using Certificates.Model.Response;
using Certificates.Model.Types;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Certificates.CertificateGenerators;

/// <summary>
/// Makes self-signed certificates, certificate signing requests, and certificates issued for a
/// request, with BouncyCastle.
/// </summary>
public static class CertificateUtils
{
    /// <summary>
    /// Used when the request names no algorithm in CreateCertificate, and by
    /// DefaultSigningAlgorithmFor for every key that is not an EC private key.
    /// </summary>
    private const string DefaultSigningAlgorithm = "SHA256WITHRSA";
    private const int DefaultRsaKeyLength = 1024;
    /// <summary>
    /// Used only when request.KeyLength is null; it becomes part of the curve name, so 256 selects
    /// "P-256".
    /// </summary>
    private const int DefaultEcKeyLength = 256;

    private static readonly SecureRandom Random = new SecureRandom();

    /// <summary>
    /// A self-signed certificate with a new key pair: EC when the signing algorithm is an ECDSA
    /// one, RSA otherwise.
    /// </summary>
    public static BouncyCertificateOperationResponse CreateCertificate(CertificateOperationRequest request)
    {
        // The name is resolved before the key is made because GenerateKeyPair picks EC or RSA from
        // the resolved name. For example, "SHA256WITHECDSA" with no KeyLength gives a P-256 key.
        var algorithm = ResolveSigningAlgorithm(request.SigningAlgorithm ?? DefaultSigningAlgorithm);
        var keyPair = GenerateKeyPair(algorithm, request.KeyLength);
        // The same parsed name is used as issuer and subject below, which makes the certificate
        // self-issued.
        var subject = new X509Name(request.Subject);

        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(NewSerialNumber());
        generator.SetIssuerDN(subject);
        generator.SetSubjectDN(subject);
        generator.SetNotBefore(request.StartDate);
        generator.SetNotAfter(request.Expiration);
        generator.SetPublicKey(keyPair.Public);
        // CreateExtensions adds no key identifier, so the subject key identifier is added here
        // from the new public key.
        AddExtensions(generator, CreateExtensions(request));
        generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(keyPair.Public));

        var certificate = generator.Generate(new Asn1SignatureFactory(algorithm, keyPair.Private, Random));

        // Both roles hold the same pair because the certificate is signed with its own private
        // key.
        return new BouncyCertificateOperationResponse
        {
            Certificate = certificate,
            BouncyRequest = new BouncyCertificateOperationRequest { IssuerKeyPair = keyPair, SubjectKeyPair = keyPair }
        };
    }

    /// <summary>
    /// A request for the subject of the request, signed by the key pair; the alternative names,
    /// usages and basic constraints are asked for as an extension request.
    /// </summary>
    public static Pkcs10CertificationRequest CreateCSR(CertificateOperationRequest request, AsymmetricCipherKeyPair keyPair)
    {
        // Without an algorithm in the request, the default follows the key type, so an EC pair is
        // signed with SHA256WITHECDSA and not with the RSA default.
        var algorithm = ResolveSigningAlgorithm(request.SigningAlgorithm ?? DefaultSigningAlgorithmFor(keyPair.Private));
        // The extensions travel as a PKCS#9 extensionRequest attribute; SignCertificate looks for
        // exactly this attribute type and takes its first value.
        var extensionRequest = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(CreateExtensions(request)));

        return new Pkcs10CertificationRequest(algorithm, new X509Name(request.Subject), keyPair.Public, new DerSet(extensionRequest), keyPair.Private);
    }

    /// <summary>
    /// Issues a certificate for the request: its subject, public key and requested extensions,
    /// the issuer's name and key identifier, a random serial number, signed by the issuer's key.
    /// </summary>
    public static X509Certificate SignCertificate(Pkcs10CertificationRequest csr, X509Certificate issuer, AsymmetricKeyParameter issuerKey, DateTime notBefore, DateTime notAfter)
    {
        var info = csr.GetCertificationRequestInfo();
        var publicKey = csr.GetPublicKey();

        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(NewSerialNumber());
        generator.SetIssuerDN(issuer.SubjectDN);
        generator.SetSubjectDN(info.Subject);
        generator.SetNotBefore(notBefore);
        generator.SetNotAfter(notAfter);
        generator.SetPublicKey(publicKey);

        // Attributes may be null for a request without any; the null-conditional chain then leaves
        // requested null, and no requested extensions are copied. Only the first extensionRequest
        // attribute is used.
        var requested = info.Attributes?.OfType<Asn1Encodable>()
            .Select(AttributePkcs.GetInstance)
            .FirstOrDefault(x => x.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest));
        if (requested != null)
        {
            // Each requested extension is copied with its own criticality.
            AddExtensions(generator, X509Extensions.GetInstance(requested.AttrValues[0]));
        }

        // Both key identifiers are computed here rather than taken from the request; the authority
        // identifier comes from the issuer certificate, which links the new certificate to it.
        generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
        generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuer));

        // The signature algorithm follows only the issuer key's type, whatever the request's key
        // or signature was. For example, an EC issuer key signs with SHA256WITHECDSA even for an
        // RSA request key.
        return generator.Generate(new Asn1SignatureFactory(DefaultSigningAlgorithmFor(issuerKey), issuerKey, Random));
    }

    /// <summary>
    /// Basic constraints, key usage, extended key usage and alternative names of the request. A CA
    /// gets KeyCertSign, CrlSign and DigitalSignature, and no extended key usage.
    /// </summary>
    private static X509Extensions CreateExtensions(CertificateOperationRequest request)
    {
        var generator = new X509ExtensionsGenerator();
        // Always present and critical; for a non-CA it states cA false.
        generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(request.IsCACertificate));

        // For a CA, request.KeyUsage is ignored and replaced by the fixed set.
        var keyUsage = request.IsCACertificate
            ? CertificateKeyUsage.KeyCertSign | CertificateKeyUsage.CrlSign | CertificateKeyUsage.DigitalSignature
            : request.KeyUsage;
        // A value of zero means no flags, and the extension is left out entirely rather than
        // written empty. The enum's numeric value is passed unchanged as the KeyUsage bits.
        if (keyUsage != 0)
        {
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage((int)keyUsage));
        }

        // A CA never gets extended key usage, even when the request asks for it.
        if (!request.IsCACertificate && request.ExtendedKeyUsage != 0)
        {
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(ToKeyPurposes(request.ExtendedKeyUsage)));
        }

        // The pattern skips both a null and an empty array.
        if (request.AlternativeNames is { Length: > 0 })
        {
            var names = request.AlternativeNames.Select(ToGeneralName).ToArray();
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names));
        }

        return generator.Generate();
    }

    /// <summary>
    /// Re-adds each extension of the set to the certificate generator, keeping its criticality.
    /// GetParsedValue turns the stored octets back into an ASN.1 object for the generator.
    /// </summary>
    private static void AddExtensions(X509V3CertificateGenerator generator, X509Extensions extensions)
    {
        foreach (DerObjectIdentifier oid in extensions.ExtensionOids)
        {
            var extension = extensions.GetExtension(oid);
            generator.AddExtension(oid, extension.IsCritical, extension.GetParsedValue());
        }
    }

    private static KeyPurposeID[] ToKeyPurposes(CertificateExtendedKeyUsage usage)
    {
        var purposes = new Dictionary<CertificateExtendedKeyUsage, KeyPurposeID>
        {
            [CertificateExtendedKeyUsage.ServerAuthentication] = KeyPurposeID.IdKPServerAuth,
            [CertificateExtendedKeyUsage.ClientAuthentication] = KeyPurposeID.IdKPClientAuth,
            [CertificateExtendedKeyUsage.CodeSigning] = KeyPurposeID.IdKPCodeSigning,
            [CertificateExtendedKeyUsage.EmailProtection] = KeyPurposeID.IdKPEmailProtection,
            [CertificateExtendedKeyUsage.TimeStamping] = KeyPurposeID.IdKPTimeStamping,
            [CertificateExtendedKeyUsage.OcspSigning] = KeyPurposeID.IdKPOcspSigning,
        };
        // Every mapped flag set in usage yields one purpose. For example,
        // ServerAuthentication|ClientAuthentication gives IdKPServerAuth and IdKPClientAuth; set
        // flags without an entry are dropped.
        return purposes.Where(x => usage.HasFlag(x.Key)).Select(x => x.Value).ToArray();
    }

    /// <summary>
    /// PREFIX[digits]:value with DNS, IP, E or Email, URI or URL; another prefix throws an
    /// ArgumentException for the parameter "tag".
    /// </summary>
    private static GeneralName ToGeneralName(string alternativeName)
    {
        // Only the first colon splits, so for "URI:a:b" the value is "a:b".
        var separator = alternativeName.IndexOf(':');
        // Trailing digits are cut from the prefix, so "DNS2:www" is read as DNS. Without a colon
        // the whole text is the prefix and the value is empty.
        var prefix = separator < 0 ? alternativeName : alternativeName.Substring(0, separator).TrimEnd("0123456789".ToCharArray());
        var value = separator < 0 ? string.Empty : alternativeName.Substring(separator + 1);

        // Upper-casing makes the match case-insensitive, so "dns1:" and "Email:" are accepted.
        switch (prefix.ToUpperInvariant())
        {
            case "DNS":
                return new GeneralName(GeneralName.DnsName, value);
            case "IP":
                return new GeneralName(GeneralName.IPAddress, value);
            case "E":
            case "EMAIL":
                return new GeneralName(GeneralName.Rfc822Name, value);
            case "URI":
            case "URL":
                return new GeneralName(GeneralName.UniformResourceIdentifier, value);
            default:
                throw new ArgumentException($"Unknown alternative name prefix '{prefix}'", "tag");
        }
    }

    /// <summary>
    /// A BouncyCastle signature algorithm by its name, or else the first one whose name holds the
    /// text.
    /// </summary>
    private static string ResolveSigningAlgorithm(string name)
    {
        // A name that BouncyCastle maps to an object identifier is returned unchanged.
        if (SignerUtilities.GetObjectIdentifier(name) != null)
        {
            return name;
        }

        // Otherwise this does a case-insensitive substring search over SignerUtilities.Algorithms,
        // where the first hit wins, so the collection's order decides between candidates. It
        // throws when nothing matches.
        return SignerUtilities.Algorithms.Cast<string>().FirstOrDefault(x => x.Contains(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown signing algorithm '{name}'", nameof(name));
    }

    /// <summary>
    /// Only an EC private key maps to ECDSA; every other key type gets SHA256WITHRSA.
    /// </summary>
    internal static string DefaultSigningAlgorithmFor(AsymmetricKeyParameter key) => key is ECPrivateKeyParameters ? "SHA256WITHECDSA" : DefaultSigningAlgorithm;

    private static AsymmetricCipherKeyPair GenerateKeyPair(string signingAlgorithm, int? keyLength)
    {
        // The key type is chosen only from whether the resolved name contains "ECDSA"; KeyLength
        // is read as a curve size for EC and as a modulus size for RSA.
        if (signingAlgorithm.Contains("ECDSA", StringComparison.OrdinalIgnoreCase))
        {
            var ecGenerator = new ECKeyPairGenerator();
            // The length is turned into a NIST curve name, for example 384 gives "P-384".
            var curve = ECNamedCurveTable.GetOid($"P-{keyLength ?? DefaultEcKeyLength}");
            ecGenerator.Init(new ECKeyGenerationParameters(curve, Random));
            return ecGenerator.GenerateKeyPair();
        }

        var rsaGenerator = new RsaKeyPairGenerator();
        rsaGenerator.Init(new KeyGenerationParameters(Random, keyLength ?? DefaultRsaKeyLength));
        return rsaGenerator.GenerateKeyPair();
    }

    /// <summary>
    /// 128 random bits give 0 to 2^128-1; adding one keeps the serial positive and non-zero, from 1
    /// to 2^128.
    /// </summary>
    private static BigInteger NewSerialNumber() => new BigInteger(128, Random).Add(BigInteger.One);
}
