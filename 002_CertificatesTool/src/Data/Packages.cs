/*
 * Data carried between command parsing and the certificate operations. CertificatePairPackage
 * holds one side of an operation: the file and option names from the command line, and what is
 * expected of those files. Once loaded, it also holds the certificate, chain, key and password in
 * BouncyCastle or Windows form. The args classes group such packages for signing, converting, and
 * checking that a key matches a certificate.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificatesTool.Extensions;

namespace CertificatesTool.Data
{
    /// <summary>
    /// Package cross all model for the same file but may be directed via Bouncy or Winfows depending on concurent loader
    /// </summary>
    public class CertificatePairPackage
    {
        /// <summary>
        /// Expectation and States are created here, so callers can set their members in object
        /// initializers. The convert command passes pwdAlgorithm only for the output side.
        /// </summary>
        public CertificatePairPackage(string inFile, string inKey, string pwdPath, string pwdAlgorithm = null)
        {
            MainFileName = inFile;
            PrivateKeyFileName = inKey;
            PasswordFileName = pwdPath;
            Algorithm = pwdAlgorithm;
            Expectation = new CertificatePackageExpectation();
            States = new CertificateStates();
        }

        /// <summary>
        /// MainFileName can be reassigned later, while the key file name, password file name and
        /// algorithm are fixed at construction.
        /// </summary>
        public string MainFileName { get; set; }
        public bool HasMainFile { get; set; }
        public bool HasPrivateKeyFile { get; set; }

        //Password
        public string PrivateKeyFileName { get; }
        public string PasswordFileName { get; }
        public string Algorithm { get; }
        public string AlgorithmCmdParameterName { get; set; }
        /// <summary>
        /// Stays unset until ReadPassword builds it from PasswordFileName.
        /// </summary>
        public IPasswordFinder Password { get; set; }

        public Pkcs10CertificationRequest CSR { get; set; }
        public string MainFileCmdParameterName { get; set; }
        public string PrivateKeyCmdParameterName { get; set; }
        public CertificatePackageExpectation Expectation { get; set; }
        public string PasswordParameterName { get; set; }

        public Org.BouncyCastle.X509.X509Certificate BCertificate { get; set; }
        public ICollection<Org.BouncyCastle.X509.X509Certificate> BChain { get; set; }
        public AsymmetricCipherKeyPair BPrivateKey { get; set; }
        /// <summary>
        /// Get-only, so SetBChain and other helpers update this same States object.
        /// </summary>
        public CertificateStates States { get; }
        public X509Certificate2 WinPrivateKey { get; set; }
        public X509Certificate2 WinCertificate { get; set; }
        public ICollection<System.Security.Cryptography.X509Certificates.X509Certificate2> WinChain { get; set; }

        public bool IsLoaded { get; set; }
        public X509ChainElement[] ChainElements { get; set; }

        /// <summary>
        /// Must run before Password is read; it overwrites any finder that was set earlier.
        /// </summary>
        public void ReadPassword()
        {
            Password = PasswordFileName.GetFilePasswordFinderOrDefault();
        }
    }

    /// <summary>
    /// Holds validity settings as raw strings and as DateTime values side by side.
    /// </summary>
    public class CertificateSettings
    {
        public string NotBefore { get; set; }
        public string NotAfter { get; set; }
        public string Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class CertificateStates
    {
        public bool IsSelfSigned { get; set; }
        public bool IsChain { get; set; }
    }

    /// <summary>
    /// Inputs for signing: the certificate to sign, the target, the issuer and any intermediates,
    /// plus settings and flags.
    /// </summary>
    public class SignCertificateArgs
    {
        public CertificatePairPackage InCertificate { get; set; }
        public CertificatePairPackage OutCertificate { get; set; }
        public CertificatePairPackage Issuer { get; set; }
        public ICollection<CertificatePairPackage> Intermediates { get; set; }
        public CertificateSettings Settings { get; set; }
        public bool IsTrusted { get; set; }
        public bool Chain { get; set; }
        public bool IsWinCertJson { get; set; }
    }

    public class ConvertCertificateArgs
    {
        public CertificatePairPackage InCertificate { get; set; }
        public CertificatePairPackage OutCertificate { get; set; }
    }


    public class VerifyKeyMatchCertificateArgs
    {
        public CertificatePairPackage InCertificate { get; set; }
        public CertificatePairPackage InKey { get; set; }
    }
}
