/*
 * Turns BouncyCastle certificates into JSON response objects: one entry per certificate, wrapped
 * in a payload that can also carry a private key and a certification request. CreateJsonResult
 * fills each entry from the certificate's dates, names, thumbprint, raw bytes and serial number.
 * The chain overload maps each certificate through it, and the payload's Chain list keeps the
 * input order.
 */
using CertificatesTool.Data.Response;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using System.Linq;
using Certificates.Extensions;

namespace CertificatesTool.Extensions
{
    public static class BX509CertificateExtensions
    {
        /// <summary>
        /// The payload has a chain of one entry, not marked intermediate, and leaves PrivateKey and
        /// Request unset.
        /// </summary>
        public static X509Certificate2AndPrivateKeyJson CreatePayload(this X509Certificate cert)
        {
            return new X509Certificate2AndPrivateKeyJson
            {
                Chain = new List<X509CertificateEntryInfoJson>
                {
                    CreateJsonResult(cert)
                }
            };
        }
        public static X509CertificateEntryInfoJson CreateJsonResult(this X509Certificate cert, bool isIntermediate = false)
        {
            var isSelfSigned = cert.IsSelfSigned();
            var isCa = cert.IsCA();

            // The caller's flag is kept only for a CA that is not self-signed; for example, a
            // self-signed root passed with true is reported with IsIntermediate false.
            isIntermediate = isIntermediate && !isSelfSigned && isCa;

            var x509Alts = cert.GetAlternativeNamesAsGeneralNames();

            // When the certificate yields no alternative names object, AlternativeSubjectName
            // stays null rather than an empty list.
            var generalNames = x509Alts?.Select(x => new X509GeneralNameJson(x.TagNo, x.ToStringByGeneralName())).ToList();

            return new X509CertificateEntryInfoJson()
            {
                AlternativeSubjectName = generalNames,
                NotAfter = cert.NotAfter,
                NotBefore = cert.NotBefore,
                IsIntermediate = isIntermediate,
                IsSelfSigned = isSelfSigned,
                IsCa = isCa,
                Subject = cert.SubjectDN.ToString(),
                Issuer = cert.IssuerDN.ToString(),
                Thumbprint = cert.GetThumbprint(),
                RawData = cert.GetRawData(),
                SerialNumber = cert.GetSerialAsHex()
            };
        }

        public static X509Certificate2AndPrivateKeyJson CreatePayload(this ICollection<X509Certificate>? chain,
                                                                      AsymmetricCipherKeyPair? keyPair,
                                                                      CertificationRequestInfo certificationRequestInfo)
        {
            return new X509Certificate2AndPrivateKeyJson
            {
                Chain = chain?.Select((x, i) => x.CreateJsonResult(isIntermediate: i != 0)).ToList(),
                PrivateKey = keyPair?.Private.ToPemString(stripHeaders: true),
                Request = certificationRequestInfo
            };
        }
    }
}
