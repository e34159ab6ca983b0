/*
 * Plain data for one certificate entry in JSON output, plus a subject-alternative-name wrapper
 * that stores a GeneralName tag with its readable name and value.
 */
using Certificates.Extensions;
using Org.BouncyCastle.Asn1.X509;
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Certificates.BouncyCastle;

namespace CertificatesTool.Data.Response
{
    public class X509CertificateEntryInfoJson
    {
        public ICollection<X509GeneralNameJson> AlternativeSubjectName { get; set; }
        public bool IsSelfSigned { get; set; }
        public bool IsIntermediate { get; set; }
        public bool IsCa { get; set; }
        public string Issuer { get; set; }
        public DateTime NotAfter { get; set; }
        public DateTime NotBefore { get; set; }
        public string RawData { get; set; }
        public string SerialNumber { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
    }

    public class X509GeneralNameJson 
    {
        /// <summary>
        /// Derives TagHumanName from the tag; for example, GeneralName.DnsName gives "DnsName".
        /// </summary>
        public X509GeneralNameJson(int tag, string value)
        {
            Tag = tag;
            TagHumanName = ToHumanName(tag);
            Value = value;
        }
        /// <summary>
        /// Takes the readable name as given and leaves Tag at 0, which ToHumanName would map to
        /// OtherName, so Tag carries no meaning for entries built this way.
        /// </summary>
        public X509GeneralNameJson(string tagName, string value)
        {
            TagHumanName = tagName;
            Value = value;
        }

        public int Tag { get; }
        public string TagHumanName { get; }
        public string Value { get; }

        /// <summary>
        /// Maps each GeneralName tag constant to its name. Any other value comes back as its
        /// decimal number; for example, 12 gives "12".
        /// </summary>
        public static string ToHumanName(int tag)
        {
            switch (tag)
            {
                case GeneralName.OtherName: return "OtherName";
                case GeneralName.Rfc822Name: return "Rfc822Name";
                case GeneralName.DnsName: return "DnsName";
                case GeneralName.X400Address: return "X400Address";
                case GeneralName.DirectoryName: return "DirectoryName";
                case GeneralName.EdiPartyName: return "EdiPartyName";
                case GeneralName.UniformResourceIdentifier: return "UniformResourceIdentifier";
                case GeneralName.IPAddress: return "IPAddress";
                case GeneralName.RegisteredID: return "RegisteredID";
                default: return tag.ToString();
            }
        }
    }
}
