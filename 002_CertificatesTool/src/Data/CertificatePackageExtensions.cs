/*
 * Helpers over CertificatePairPackage that report whether a private key is loaded, switch the
 * expected file formats between the BouncyCastle and Windows forms, and store a loaded chain on
 * the package. SetBChain runs the chain through OrderChain. OrderChain links each certificate to
 * its issuer by distinguished name and walks from the certificate that issued nothing toward the
 * root. The end-entity certificate therefore comes first and becomes BCertificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Certificates.BouncyCastle;
using Certificates.Extensions;
using CertificatesTool.Extensions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Data
{

    public static class CertificatePackageExtensions
    {
        /// <summary>
        /// True when a BouncyCastle key pair is loaded, or when the Windows certificate carries its
        /// own private key.
        /// </summary>
        public static bool HasPrivateKey(this CertificatePairPackage package)
        {
            var hasPrivateKey = package.WinCertificate != null ? package.WinCertificate.HasPrivateKey : false;
            return package.BPrivateKey != null || hasPrivateKey;
        }

        public static void BouncyRequired(this CertificatePairPackage package)
        {
            package.Expectation.ExpectedMainFileFormat = FileFormat.BCertificate;
            package.Expectation.ExpectedPrivateKeyFileFormat = FileFormat.BPrivateKey;
        }

        public static void WindowsRequired(this CertificatePairPackage package)
        {
            package.Expectation.ExpectedMainFileFormat = FileFormat.WinCertificate;
            package.Expectation.ExpectedPrivateKeyFileFormat = FileFormat.WinPrivateKey;
        }

        public static void BouncyRequired(this ICollection<CertificatePairPackage> packages)
        {
            foreach (var package in packages)
            {
                package.BouncyRequired();
            }
        }

        public static void SetBChain(this CertificatePairPackage package, BChainCollection chain)
        {
            if (chain == null) throw new ArgumentNullException(nameof(chain));
            // Ordering must come first, because the first element afterwards is taken as the
            // package's own certificate.
            chain = OrderChain(chain);
            var cert = chain != null ? chain.FirstOrDefault() : null;
            var isChain = chain?.Count > 1;
            package.BChain = chain;
            package.BCertificate = cert;
            package.States.IsChain = isChain;

            // IsSelfSigned is written only for a single certificate or an empty chain (where it
            // becomes false); for a longer chain it keeps its earlier value.
            if (!isChain)
            {
                package.States.IsSelfSigned = cert != null ? cert.IsSelfSigned() : false;
            }
        }

        /// <summary>
        /// Finds and orders a chain by example to set Certificate (primary) as first
        /// </summary>
        public static BChainCollection OrderChain (BChainCollection chain)
        {

            // Empty and one-element chains are returned as the same instance, without copying.
            if (chain.Count <= 1)
            {
                return chain;
            }

            // Duplicates are dropped, then nodes are keyed by subject DN so that an issuer DN
            // looks up its issuer. Two different certificates with the same subject make
            // ToDictionary throw.
            var certTable = chain
                .Distinct(new X509CertificateEqualityComparer())
                .Select((x, i) => new NestedCertificateOrderNode(i, x))
                .ToDictionary<NestedCertificateOrderNode, X509Name>(x => x.Certificate.SubjectDN);

            //Matching
            foreach (var certNode in certTable)
            {
                if (certTable.TryGetValue(certNode.Value.Certificate.IssuerDN, out var issuer))
                {
                    issuer.IsReferencedFromIndex = certNode.Value.Index;
                    certNode.Value.IsReferencingToIndex = issuer.Index;
                }
            }

            //find trunk
            var firstCert = certTable.FirstOrDefault(x => x.Value.IsReferencedFromIndex == NestedCertificateOrderNode.NonIndex);

            // When every node is referenced, e.g. a lone self-signed certificate after
            // de-duplication, the start is the first node that both references and is referenced
            // by itself; a bundle of self-signed roots has several such nodes.
            if (!certTable.Where(x => x.Value.IsReferencedFromIndex == NestedCertificateOrderNode.NonIndex).Any())
            {
                // A self-signed certificate references itself, so both of its indices equal its
                // own index.
                firstCert = certTable.First(x => x.Value.IsReferencedFromIndex == x.Value.IsReferencingToIndex);
            }

            var ordererChain = new List<X509Certificate> { firstCert.Value.Certificate };

            //Order
            var currNode = firstCert.Value;
            // The walk stops at a certificate whose issuer is absent, at a self-signed
            // certificate, or once it has collected as many certificates as the input held, which
            // bounds it on cycles. For the example it yields L, I, R.
            while (currNode.IsReferencingToIndex != NestedCertificateOrderNode.NonIndex && currNode.IsReferencingToIndex != currNode.Index && ordererChain.Count < chain.Count)
            {
                if (certTable.TryGetValue(currNode.Certificate.IssuerDN, out var next))
                {
                    ordererChain.Add(next.Certificate);

                    currNode = next;
                }
            }

            // Certificates outside the chain, such as the other roots of a bundle, follow it.
            ordererChain.AddRange(certTable.Values.Select(x => x.Certificate).Except(ordererChain));

            return new BChainCollection(ordererChain);
        }

        /// <summary>
        /// One certificate in OrderChain, with its position after de-duplication and the indices of
        /// its issuer and of a certificate it issued; NonIndex means none.
        /// </summary>
        class NestedCertificateOrderNode
        {
            public NestedCertificateOrderNode(int index, X509Certificate certificate)
            {
                Index = index;
                Certificate = certificate;
                IsReferencingToIndex = NonIndex;
                IsReferencedFromIndex = NonIndex;
            }

            public const int NonIndex = -1;
            public int IsReferencedFromIndex { get; set; }
            public int IsReferencingToIndex { get; set; }
            public int Index { get; set; }
            public X509Certificate Certificate { get; set; }
        }

        /// <summary>
        /// The first element of the Windows chain becomes WinCertificate without any ordering,
        /// unlike SetBChain; a null or empty chain leaves it null.
        /// </summary>
        public static void SetWinChain(this CertificatePairPackage package, ICollection<System.Security.Cryptography.X509Certificates.X509Certificate2> chain)
        {
            package.WinChain = chain;
            package.WinCertificate = chain != null ? chain.FirstOrDefault() : null;
        }

        public static bool IsInput(this CertificatePairPackage package)
        {
            return package.Expectation.IsInput;
        }

        public static bool IsOutput(this CertificatePairPackage package)
        {
            return !package.Expectation.IsInput;
        }

        public static FileCertificateType GetOutputFileExtension(this CertificatePairPackage package)
        {
            if (!package.Expectation.ExpectedOutputType.HasValue)
            {
                // Without a requested output type, the output defaults to PEM.
                return FileCertificateType.Pem;
            }
            return package.Expectation.ExpectedOutputType.Value;
        }
    }
}
