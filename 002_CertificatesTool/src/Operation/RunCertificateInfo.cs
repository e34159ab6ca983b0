/*
 * Shows certificate, private key and CSR details, either as log output or as a JSON payload in the
 * command line context. It also lists the key usages, extended key usages and PEM cipher names the
 * tool accepts. InfoFromFileAndReturnExitCode displays one loaded CertificatePairPackage.
 * InfoAndReturnExitCode selects certificates from a Windows store, builds a package with a chain
 * for each, and passes each one through InfoFromFileAndReturnExitCode. The InfoView value chooses
 * between the BouncyCastle rendering and the tool's own rendering of keys and certificates.
 */
#region Using Directives

using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CertificatesTool.Data;
using CertificatesTool.Data.Response;
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using _BC = Certificates.BouncyCastle;
using _CG = Certificates.CertificateGenerators;
using _E = Certificates.Extensions;
using _M = Certificates.Model;
using _MTypes = Certificates.Model.Types;
using _OW = Certificates.Operation.Windows;

#endregion

namespace CertificatesTool.Operation
{
    public class RunCertificateInfo(ILoggerFactory loggerFactory) : RunCommandBase(loggerFactory.CreateLogger<RunCertificateInfo>(), KnownEvents.CertificateInfoEventId)
    {
        public int InfoFromFileAndReturnExitCode(
            Data.CertificatePairPackage package,
            bool showInWindow, bool showChain,
            CommandLineContext commandLineContext, string showAs = "Default")
        {
            package.WindowsRequired();

            if (!EnsureGoodData(package, null, out var exitCode))
            {
                return exitCode;
            }

            // This Enum.TryParse overload is case-sensitive, so "OpenSsl" selects the OpenSSL
            // view, while "openssl" or an unknown name falls back to Default.
            if (!Enum.TryParse(showAs, out InfoView infoView))
            {
                infoView = InfoView.Default;
            }

            Log.LogDebug(EventId, "Displaying certificate info");

            #region Context

            // JSON output replaces all text display; none of the log output below is produced in
            // that case.
            if (commandLineContext.FormatManager.IsJson)
            {
                UpdateContextInfo(commandLineContext, package);
            }
            else
            {
                #region Display CSR Info

                if (package.CSR!=null)
                    DisplayCertificateSignRequestInfo(package.CSR.GetCertificationRequestInfo());

                #endregion

                #region Display Private Key Info

                if (package.BPrivateKey!=null)
                {
                    if (infoView == InfoView.OpenSsl)
                    {
                        DisplayBouncyKeyInfo(package.BPrivateKey);
                    }
                    else
                    {
                        DisplayOurOwnKeyInfo(package.BPrivateKey);
                    }
                }

                #endregion

                #region Display Cert Info

                // A null chain becomes an empty sequence, so a package holding only a key or a CSR
                // shows no certificate.
                IEnumerable<X509Certificate> certs = (package.BChain ?? new X509Certificate[0]);
                
                if (!showChain)
                {
                    certs = certs.Take(1); // display only 1 cert ( the first cert, the one that was in file )
                }

                // Certificates are de-duplicated by common name, keeping the first one seen. For
                // example, a chain with CN=a, CN=b, CN=a shows two entries, and a second
                // certificate with an existing CN is not shown even if its content differs.
                var certsDict = new Dictionary<string, X509Certificate>();

                foreach (var cert in certs)
                {
                    var cn = _E.XNameExtensions.GetCN(cert.SubjectDN);
                    if (!certsDict.ContainsKey(cn))
                    {
                        certsDict.Add(cn, cert);
                    }
                }

                foreach(var cert in certsDict.Values)
                {
                    if (infoView == InfoView.OpenSsl)
                    {
                        DisplayBouncyCertificateInfo(cert);
                    }
                    else
                    {
                        // conversion from pem to self for displaying purposes
                        var ourOwnCert = _E.PEMvsPFXConvertExtensions.Convert(cert, null, _E.XNameExtensions.GetCN(cert.SubjectDN), new _BC.PasswordFinder(null));
                        // A failed conversion ends the whole call with CertificateConvertingError,
                        // so the remaining certificates are not shown.
                        if (ourOwnCert == null)
                        {
                            Log.LogError(EventId, "Error converting certifiacate to X509Certificate2");
                            return WellKnownExitCodes.CertificateConvertingError;
                        }
                        DisplayOurOwnCertificateInfoLog(ourOwnCert);
                    }
                }

                #endregion
            

            }

            #endregion

            return WellKnownExitCodes.Success;
        }

        /// <summary>
        /// Shows every certificate in the given Windows store whose friendly name or common name
        /// equals name and whose thumbprint equals thumb, each filter applied only when given.
        /// Returns the first error code met, or Success.
        /// </summary>
        public int InfoAndReturnExitCode(
            string storeNameStr, string storeLocationStr, 
            string name, string pwdFile, string thumb, 
            bool showInWindow,
            CommandLineContext commandLineContext)
        {
            if (!ValidateRequiredParameter(storeNameStr, "StoreName", out var exitCode))
            {
                return exitCode;
            }

            if (!ValidateRequiredParameter(storeLocationStr, "StoreLocation", out exitCode))
            {
                return exitCode;
            }

            Log.LogDebug(EventId, "Parsing windows StoreName & StoreLocation [sn={storename}, sl={storelocation}]", storeNameStr, storeLocationStr);

            // Names are matched ignoring case. IsDefined rejects numeric strings such as "99",
            // which TryParse would accept as an undefined StoreName.
            if (!Enum.TryParse(storeNameStr, ignoreCase: true, out StoreName storeName) || !Enum.IsDefined(storeName))
            {
                exitCode = WellKnownExitCodes.ParseError;
                Log.LogError(EventId, "Parsing windows StoreName failed [sn={storename}, code={exitCode}]", storeNameStr, exitCode);
                return exitCode;
            }

            if (!Enum.TryParse(storeLocationStr, ignoreCase: true, out StoreLocation storeLocation) || !Enum.IsDefined(storeLocation))
            {
                exitCode = WellKnownExitCodes.ParseError;
                Log.LogError(EventId, "Parsing windows StoreLocation failed [sl={storelocation}, code={exitCode}]", storeLocationStr, exitCode);
                return exitCode;
            }


            // The password file is only checked for existence, and only when a path is given.
            if (!String.IsNullOrEmpty(pwdFile)
                && !VerifyFileExistance(pwdFile, nameof(pwdFile), out exitCode))
            {
                return exitCode;
            }

            // Requires a name or a thumbprint; both filter below, the thumbprint
            // case-insensitively as export does.
            if (!ValidateAtLeastOneIsRequired(name, thumb, "FriendlyName", nameof(thumb), out exitCode))
            {
                return exitCode;
            }

            // Reads every certificate in the store and then filters them in memory by name and
            // thumbprint.
            var certs = _OW.WindowsCertificateStorage.GetAllStorageCertificates(storeName, storeLocation);

            var isName = !String.IsNullOrEmpty(name);
            var isThumb = !String.IsNullOrEmpty(thumb);

            // The name is compared with == (ordinal, case-sensitive) against the value from
            // GetFriendlyNameOrCommonName. Each filter is skipped when its parameter is empty, so
            // giving both requires both to match.
            var packages = certs
                .Select(x => new { WinCert = x, FriendlyName = x.GetFriendlyNameOrCommonName() })
                .Where(x => !isName || x.FriendlyName == name)
                .Where(x => !isThumb || string.Equals(x.WinCert.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase))
                .Select((x) =>
                {
                    var bCert = _E.PEMvsPFXConvertExtensions.Convert(x.WinCert);
                    // Builds the chain with offline revocation checking over the entire chain.
                    // chainElements may come back null or empty, in which case the package holds
                    // only the store certificate.
                    _OW.CertificateChain.GetChainWithValidation(x.WinCert,
                                               X509RevocationMode.Offline,
                                               X509RevocationFlag.EntireChain,
                                               X509VerificationFlags.NoFlag,
                                               out var chainElements);

                    var package = new Data.CertificatePairPackage(x.FriendlyName, null, null, null)
                    {
                        IsLoaded = true, 
                    };

                    // Both chains start with the certificate that matched and append the chain
                    // elements in the same order, so index 0 is the same certificate in both
                    // forms.
                    var bChain = new List<X509Certificate>() { bCert };
                    var wChain = new List<X509Certificate2>() { x.WinCert };
                    if (chainElements != null && chainElements.Any())
                    {
                        bChain.AddRange(chainElements.Select(y => _E.PEMvsPFXConvertExtensions.Convert(y.Certificate)));
                        wChain.AddRange(chainElements.Select(y => y.Certificate));
                    }

                    package.SetBChain(new Data.BChainCollection(bChain));
                    package.SetWinChain(wChain);

                    package.ChainElements = chainElements;

                    return package;
                })
                .ToList();

            // Reset here because the validation calls above left their own codes in exitCode.
            exitCode = WellKnownExitCodes.Success;

            foreach (var package in packages)
            {
                // showChain is false, so each package shows only its first certificate. All
                // matches are shown even after a failure, but only the first non-success code is
                // kept: codes Success, X, Y give X. If nothing matched, the result is Success.
                var singleExitCode = InfoFromFileAndReturnExitCode(package, showInWindow: false, showChain: false, commandLineContext);

                if (singleExitCode != WellKnownExitCodes.Success && exitCode == WellKnownExitCodes.Success)
                {
                    exitCode = singleExitCode;
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Only fills the JSON payload, from the Windows chain, the key and the CSR request info;
        /// in text mode nothing is written.
        /// </summary>
        public void DisplayCertInfoUpToOutput(Data.CertificatePairPackage package, CommandLineContext commandLineContext)
        {
            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = package.WinChain.CreatePayload(package.BPrivateKey, package.CSR?.GetCertificationRequestInfo());
            }
        }

        public int RunListKeyUsage(CommandLineContext commandLineContext)
        {
            Log.LogDebug(EventId, "List certificate key usages");

            // The log line joins the names with " | ", while JSON output gets the array itself.
            var usageNames = GetCertificateKeyUsages();

            var joinedNames = String.Join(" | ", usageNames);

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = usageNames;
            }

            Log.LogInformation(EventId, joinedNames);

            return WellKnownExitCodes.Success;
        }

        public int RunListExtendedKeyUsage(CommandLineContext commandLineContext)
        {
            Log.LogDebug(EventId, "List certificate key usages");

            var usageNames = GetCertificateExtendedKeyUsages();

            var joinedNames = String.Join(" | ", usageNames);

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = usageNames;
            }

            Log.LogInformation(EventId, joinedNames);

            return WellKnownExitCodes.Success;
        }

        public int RunListCipherEncryptionAlgorithm(CommandLineContext commandLineContext)
        {
            Log.LogDebug(EventId, "List cipher encryption algorithms");

            // Algorithms and modes are listed separately; a usable name is one algorithm and one
            // mode joined by a hyphen.
            var algorithms = String.Join(" | ", _BC.PemAlgorithmUtilities.Algorithms);
            var modes = String.Join(" | ", _BC.PemAlgorithmUtilities.Modes);

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = new Data.Response.EncryptionAlgorithmsListJson()
                {
                    Algorithms = _BC.PemAlgorithmUtilities.Algorithms,
                    Modes = _BC.PemAlgorithmUtilities.Modes,
                    FullNames = _BC.PemAlgorithmUtilities.Algorithms.SelectMany(a => _BC.PemAlgorithmUtilities.Modes.Select(m => a + "-" + m)).ToArray(),
                };
            }

            Log.LogInformation(EventId, "As encryption algorithm use combination of algorithm and mode like 'alg-mode'");

            Log.LogInformation(EventId, "Example: {example}", "AES_256-CFB");
            Log.LogInformation(EventId, "Algorithms: {algorithms}", algorithms);
            Log.LogInformation(EventId, "Modes: {modes}", modes);

            return WellKnownExitCodes.Success;
        }

        private string[] GetCertificateKeyUsages()
        {
            // ToStringList expands each enum value into its flag names, so a combined value can
            // repeat names already produced by single values. Distinct keeps each name once, in
            // the order first seen.
            return Enum.GetValues(typeof(_MTypes.CertificateKeyUsage))
                .OfType<_MTypes.CertificateKeyUsage>()
                .SelectMany(s => _E.EnumExtensions.ToStringList(s))
                .Distinct()
                .ToArray();
        }

        private string[] GetCertificateExtendedKeyUsages()
        {
            return Enum.GetValues(typeof(_MTypes.CertificateExtendedKeyUsage))
                .OfType<_MTypes.CertificateExtendedKeyUsage>()
                .SelectMany(s => _E.EnumExtensions.ToStringList(s))
                .Distinct()
                .ToArray();
        }        

        private string[] GetCipherEncryptionAlgorithms()
        {
            // Sorts the entries by value. Each line is the value right-aligned in 70 characters,
            // followed by the value in brackets: "x" becomes 69 spaces, then "x | [x]". Values of
            // 70 characters or more get no padding.
            return _BC.CipherAlgorithmUtilities.AlgorithmsOidsPairs
                .OrderBy(s => s.Value)
                .Select(x => $"{x.Value.PadLeft(70)} | [{x.Value}]")
                .ToArray();
        }
    }
}
