/*
 * JSON shapes for the tool's output, and extensions that build them from Windows certificates.
 * CreateJsonResult turns one X509Certificate2 into an entry holding its dates, names, thumbprint,
 * base64 raw data and CA flags. The CreatePayload overloads wrap either one certificate, or a
 * chain with an optional private key and signing request, into an
 * X509Certificate2AndPrivateKeyJson.
 */
using System.Collections.Generic;
using System.Linq;
using Certificates.Extensions;
using CertificatesTool.Data.Response.Generic;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace CertificatesTool.Data.Response
{
    /// <summary>
    /// The attributes give each property a camel-case name when serialized.
    /// </summary>
    public class CertificateJson
    {
        [JsonProperty("primaryKey")]
        public string PrimaryKey { get; set; }

        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("subjectDN")]
        public string SubjectDN { get; set; }

        [JsonProperty("issuerDN")]
        public string IssuerDN { get; set; }

        [JsonProperty("signatureAlgorithmName")]
        public string SignatureAlgorithmName { get; set; }

        [JsonProperty("signatureAlgorithmOid")]
        public string SignatureAlgorithmOid { get; set; }

        [JsonProperty("startDate")]
        public string StartDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }
    }

    public class CertificateSigningRequestJson
    {
        [JsonProperty("CertificationSigningRequest")]
        public Pkcs10CertificationRequest CertificationSigningRequest { get; set; }

        /// <summary>
        /// PEM - Privacy Enhanced Mail
        /// </summary>
        [JsonProperty("RawData")]
        public string RawData { get; set; }
    }

    public class EncryptionAlgorithmsListJson
    {
        public string[] Algorithms { get; set; }
        public string[] Modes { get; set; }
        public string[] FullNames { get; set; }
    }

    /// <summary>
    /// Output payload holding the chain entries, the private key as PEM text and the signing
    /// request info; each of these may be null.
    /// </summary>
    public class X509Certificate2AndPrivateKeyJson
    {
        public string PrivateKey { get; set; }
        public List<X509CertificateEntryInfoJson> Chain { get; set; }
        public CertificationRequestInfo Request { get; set; }
    }
    public static class X509Certificate2AndPrivateKeyJsonExtensions
    {
        /// <summary>
        /// A single certificate becomes a one-entry chain with no private key or request, and it is
        /// not flagged as intermediate.
        /// </summary>
        public static X509Certificate2AndPrivateKeyJson CreatePayload(this X509Certificate2 cert)
        {
            return new X509Certificate2AndPrivateKeyJson
            {
                Chain = new List<X509CertificateEntryInfoJson>()
                {
                       cert.CreateJsonResult()
                }
            };
        }
        public static X509CertificateEntryInfoJson CreateJsonResult(this X509Certificate2 cert, bool isIntermediate = false)
        {
            var isSelfSigned = cert.IsSelfSigned();
            var isCa = cert.IsCa();
            // IsIntermediate needs the caller's flag, a CA certificate, and a certificate that is
            // not self-signed. For a chain of leaf, issuing CA and self-signed root, only the CA
            // at position one is marked. Alternative names use the string constructor with an
            // empty tag name.
            var result = new X509CertificateEntryInfoJson<X509Certificate2>
            {
                IsIntermediate = isIntermediate && !isSelfSigned && isCa,
                IsSelfSigned = isSelfSigned,
                IsCa = isCa,
                Certificate = cert,
                NotAfter = cert.NotAfter,
                NotBefore = cert.NotBefore,
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                Thumbprint = cert.Thumbprint,
                RawData = System.Convert.ToBase64String(cert.RawData),
                SerialNumber = cert.SerialNumber,
                AlternativeSubjectName = cert.GetAlternativeNames().Select(x => new X509GeneralNameJson(string.Empty, x)).ToList(),
            };
            return result;
        }

        public static X509Certificate2AndPrivateKeyJson CreatePayload(this ICollection<X509Certificate2> chain, AsymmetricCipherKeyPair keyPair, CertificationRequestInfo certificateSignRequest)
        {
            // A null chain gives a null Chain, and a null key pair gives a null PrivateKey. Every
            // entry after the first is passed as a possible intermediate.
            return new X509Certificate2AndPrivateKeyJson
            {
                Chain = chain?.Select((x, i) => x.CreateJsonResult(i != 0)).ToList(),
                PrivateKey = keyPair?.Private.ToPemString(true),
                Request = certificateSignRequest
            };
        }
    }
}
