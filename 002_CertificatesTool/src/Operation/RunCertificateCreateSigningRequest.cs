/*
 * Builds a PKCS#10 certificate signing request from a key pair read from a file and saves it as
 * PEM. RunAndReturnExitCode checks the arguments and loads the key pair and the first certificate.
 * It then fills a CertificateOperationRequest with the subject, alternative names, key usages,
 * signing algorithm and CA flag, and passes it to CertificateUtils.CreateCSR. The result is
 * written to the output file and, for JSON output, also placed in the command line context
 * payload. The subject and alternative names fall back to the loaded certificate when they are not
 * given, and names from arguments are checked against a regex built from the static prefix fields.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using CertificatesTool.Data.Response;
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Org.BouncyCastle.X509.Extension;
using _CG = Certificates.CertificateGenerators;
using _E = Certificates.Extensions;
using _M = Certificates.Model;
using _MTypes = Certificates.Model.Types;

namespace CertificatesTool.Operation
{
    public class RunCertificateCreateSigningRequest(ILoggerFactory loggerFactory) : RunCommandBase(loggerFactory.CreateLogger<RunCertificateCreateSigningRequest>(), KnownEvents.CreateCSREventId)
    {
        private readonly char[] AlterNamesDelimiter = [',', ';'];

        /// <summary>
        /// Prefixes are stored lower-case and without the colon, so "DNS:" becomes "dns"; input
        /// names are lower-cased before they are matched against them.
        /// </summary>
        private static readonly string PrefixDN = "DNS:".Trim(':').ToLowerInvariant();
        private static readonly string PrefixIP = "IP:".Trim(':').ToLowerInvariant();
        private static readonly string PrefixEmail = "E:".Trim(':').ToLowerInvariant();
        private static readonly string PrefixEmail2 = "Email:".Trim(':').ToLowerInvariant();
        private static readonly string PrefixUri = "URI:".Trim(':').ToLowerInvariant();
        private static readonly string PrefixUrl = "URL:".Trim(':').ToLowerInvariant();

        /// <summary>
        /// Maps a BouncyCastle GeneralName tag to the prefix written when names are copied from a
        /// certificate, so a DNS name "host.example" becomes "dns:host.example". Tags with no entry
        /// are dropped, and although both email spellings are accepted on input, only "e" is
        /// written back.
        /// </summary>
        private static readonly Dictionary<int, string> AlterNamePrefixByTag = new()
        {
            [Org.BouncyCastle.Asn1.X509.GeneralName.DnsName] = PrefixDN,
            [Org.BouncyCastle.Asn1.X509.GeneralName.IPAddress] = PrefixIP,
            [Org.BouncyCastle.Asn1.X509.GeneralName.Rfc822Name] = PrefixEmail,
            [Org.BouncyCastle.Asn1.X509.GeneralName.UniformResourceIdentifier] = PrefixUri,
        };

        /// <summary>
        /// Produces the alternation "dns|ip|e|email|uri|url", which also appears upper-cased in the
        /// prefix error message.
        /// </summary>
        private static readonly string PrefixesUnion = $"{PrefixDN}|{PrefixIP}|{PrefixEmail}|{PrefixEmail2}|{PrefixUri}|{PrefixUrl}";
        /// <summary>
        /// A valid name is a prefix, optional digits, a colon and then anything. For example,
        /// "dns:a.com" and "dns2:a.com" match, while "a.com" and "dns a.com" do not. "email:x"
        /// still matches because the regex backtracks from "e" to "email".
        /// </summary>
        private static readonly string AlterNamesPrefixesRegexPattern = "^(" + PrefixesUnion + @")\d*:.*$";

        private static readonly Regex AlterNamePrefixMatchRegex = new Regex(AlterNamesPrefixesRegexPattern);

        /// <summary>
        /// Builds a CSR from the key pair in the input file, with the subject, alternative names
        /// and usages taken from arguments. Returns a WellKnownExitCodes value; the CSR is written to the
        /// file only on success.
        /// </summary>
        public int RunAndReturnExitCode(
            string inFile, string outFile, string subject,
            string altFile, string alterNames, string keyUsagesStr, string eKeyUsagesStr, string signingAlgorithm,
            bool isCa, string pwdFile,
            CommandLineContext commandLineContext)
        {
            #region Prepartion

            IPasswordFinder privateKeyPasswordFinder = ParseExtensions.GetFilePasswordFinderOrDefault(pwdFile);

            // Requires outFile, and requires either inFile or subject.
            if (!ValidateInput(
                    inFile, outFile, subject,
                    out int exitCode))
            {
                return exitCode;
            }

            X509Certificate2 winCert = null;
            X509Certificate bCert = null;
            Data.BChainCollection chain = null;
            AsymmetricCipherKeyPair pair = null;

            // The key pair and the first certificate of the file are used; the certificate gives
            // the subject and alternative names when they are not given.
            if (!String.IsNullOrEmpty(inFile)
                && !inFile.TryGetAnyCert(
                    privateKeyPasswordFinder,
                    out chain, 
                    out _, // there's no point in checking CSR; CSR is readonly file and we're creating it
                    out pair))
            {
                Log.LogError(EventId,
                             "Input file doesn't contains primary key [file='{file}']",
                             inFile);
                return WellKnownExitCodes.FileNotFoundOrMismatch;
            }

            // Null when the file holds no certificate; in that case the subject must come from the
            // argument, and alternative names stay unset unless they are given.
            bCert = chain?.FirstOrDefault();

            if (pair == null && winCert != null)
            {
                if (!winCert.HasPrivateKey)
                {
                    Log.LogError(EventId,
                                 "Certificate doesn't contains primary key [file='{file}]']",
                                 inFile);
                    return WellKnownExitCodes.FileNotFoundOrMismatch;
                }

                 pair = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(winCert.GetPrivateKey());
            }

            if (pair == null)
            {
                Log.LogError(EventId,
                             "Input file doesn't contains primary key [file='{file}']",
                             inFile);
                return WellKnownExitCodes.FileNotFoundOrMismatch;
            }

            var request = new _M.Request.CertificateOperationRequest();

            request.IsCACertificate = isCa;

            // The request property is only assigned when an algorithm is given; otherwise it is
            // left untouched.
            if (!String.IsNullOrEmpty(signingAlgorithm))
            {
                request.SigningAlgorithm = signingAlgorithm;

                Log.LogDebug(EventId, "Signing algorithm: [signingAlgorithm={signingAlgorithm}]", request.SigningAlgorithm);
            }

            // A subject given as an argument wins; otherwise it is taken from the certificate,
            // with null passed for the CSR. If neither exists, ValidateRequiredParameter reports
            // the empty subject and the exit code it sets is returned.
            if (String.IsNullOrEmpty(subject) && !TryGetSubject(winCert, bCert, null, out subject))
            {
                exitCode = WellKnownExitCodes.MissingRequiredParameter;
                ValidateRequiredParameter(subject, nameof(subject), out exitCode);
                return exitCode;
            }

            request.Subject = subject.TrimSpaceAndQuotes();

            string[] alternateNames = null;

            if (!String.IsNullOrEmpty(alterNames))
            {
                alternateNames = alterNames
                    .TrimSpaceAndQuotes()
                    .Replace(" ", "")
                    .Split(AlterNamesDelimiter)
                    .Where(x => !String.IsNullOrEmpty(x))
                    .ToArray();
            }
            else if (!String.IsNullOrEmpty(altFile))
            {
                // Reads one name per line and keeps blank lines. An empty string fails the prefix
                // regex, so one blank line rejects the whole list.
                alternateNames = File.ReadAllLines(altFile).Select(x => x.TrimSpaceAndQuotes()).ToArray();
            }
            else
            {
                // Add alNames from cert

                if (winCert != null && bCert == null)
                {
                    bCert = _E.PEMvsPFXConvertExtensions.Convert(winCert);
                }

                if (bCert != null)
                {
                    // Names copied from a certificate skip the prefix check below, since
                    // alternateNames stays null on this path.
                    // Each name gets the prefix of its kind; kinds with no prefix are skipped.
                    request.AlternativeNames = _E.BouncyCertificateExtensions.GetAlternativeNamesAsGeneralNames(bCert)
                        .Where(x => AlterNamePrefixByTag.ContainsKey(x.TagNo))
                        .Select(x => $"{AlterNamePrefixByTag[x.TagNo]}:{_E.BouncyCertificateExtensions.ToStringByGeneralName(x)}").ToArray();
                }
            }


            // Only names from the argument or the file are checked here; a single invalid name
            // rejects the list with InputParametersMismatch before any CSR is built.
            if (alternateNames != null)
            {
                if (!ValidateAlterNamesPrefixes(alternateNames, false, out exitCode))
                {
                    return exitCode;
                }

                request.AlternativeNames = alternateNames;
            }

            // Zero means no usage flags. request.KeyUsage is only assigned when a list is given,
            // and a list that fails to parse stops the command.
            _MTypes.CertificateKeyUsage keyUsages = 0;
            if (!String.IsNullOrEmpty(keyUsagesStr))
            {
                Log.LogDebug(EventId, "Parsing key usages [usages={usages}]", keyUsagesStr);

                if (!_E.EnumExtensions.TryParseEnumInt32FlagsList<_MTypes.CertificateKeyUsage>(keyUsagesStr, ref keyUsages))
                {
                    Log.LogError(EventId, "Parsing key usages failed [usages={usages}]", keyUsagesStr);
                    return WellKnownExitCodes.InputParametersMismatch;
                }

                request.KeyUsage = keyUsages;
            }

            // Follows the same rule as key usages: the request is untouched when the string is
            // empty, and a parse failure returns InputParametersMismatch.
            _MTypes.CertificateExtendedKeyUsage eKeyUsages = 0;
            if (!String.IsNullOrEmpty(eKeyUsagesStr))
            {
                Log.LogDebug(EventId, "Parsing extended key usage [eusage={eusage}]", eKeyUsagesStr);

                if (!_E.EnumExtensions.TryParseEnumInt32FlagsList<_MTypes.CertificateExtendedKeyUsage>(eKeyUsagesStr, ref eKeyUsages))
                {
                    Log.LogError(EventId, "Parsing extended key usages failed [eusages={eusages}]", eKeyUsagesStr);
                    return WellKnownExitCodes.InputParametersMismatch;
                }

                request.ExtendedKeyUsage = eKeyUsages;
            }

            #endregion


            #region Generate CSR

            Log.LogDebug(EventId, "Generating CSR");

            Pkcs10CertificationRequest csr = null;
            ArgumentException error = null;
            // Only ArgumentException is caught; any other exception leaves this method.
            try
            {
                csr = _CG.CertificateUtils.CreateCSR(request, pair);
            }
            catch (ArgumentException ex)
            {
                error = ex;
                // A "tag" argument error is rechecked against the prefixes with invokeFail set. If
                // a name fails the regex, InputParametersMismatch is returned. If all names pass,
                // execution falls through and CertificateGenerationFailed is returned with the
                // caught exception logged.
                if (ex.ParamName == "tag")
                {
                    if (!ValidateAlterNamesPrefixes(alternateNames, true, out exitCode))
                    {
                        return exitCode;
                    }
                }
            }

            if (csr == null)
            {
                Log.LogError(EventId, error, "Generating CSR failed.");
                return WellKnownExitCodes.CertificateGenerationFailed;
            }

            Log.LogDebug(EventId, "Saving csr to PEM [file='{file}']", outFile);
            // The file is written before the JSON payload is built, so JSON output only appears
            // for a CSR that was saved.
            _E.PEMFileExtensions.SavePEM(csr, outFile, null, null);

            #endregion

            #region Update Command Line Context

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = new CertificateSigningRequestJson()
                {
                    CertificationSigningRequest=csr,
                    RawData=_E.CertificateSigningRequestExtensions.ToPemString(csr, true),
                };
            }

            #endregion

            Log.LogInformation(EventId, "Certificate signing request 'CSR' stored to the file [file='{file}']", outFile);

            return WellKnownExitCodes.Success;
        }

        /// <summary>
        /// Takes the subject from the first non-null source, in the order Windows certificate,
        /// BouncyCastle certificate, CSR. Returns false with a null subject when all three are
        /// null.
        /// </summary>
        private static bool TryGetSubject(X509Certificate2 winCert, X509Certificate bCert, Pkcs10CertificationRequest csr, out string subject)
        {
            subject = null;
            
            if(winCert != null)
            {
                subject = winCert.Subject;
                return true;
            }

            if (bCert != null)
            {
                subject = bCert.SubjectDN.ToString();
                return true;
            }

            if(csr != null)
            {
                var cri = csr.GetCertificationRequestInfo();
                subject = cri.Subject.ToString();
                return true;
            }

            return false;
        }

        private bool ValidateInput(
            string inFile, string outFile, string subject,
            out int exitCode)
        {
            if (!ValidateRequiredParameter(outFile, nameof(outFile), out exitCode))
            {
                return false;
            }

            if (!ValidateAtLeastOneIsRequired(inFile, subject, nameof(inFile), nameof(subject), out exitCode))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when every name, after lower-casing, matches an allowed prefix. With
        /// invokeFail the error is logged and InputParametersMismatch set even on success, so the caller
        /// must test the exit code as well as the result.
        /// </summary>
        private bool ValidateAlterNamesPrefixes(string[] alterNames, bool invokeFail, out int exitCode)
        {
            exitCode = WellKnownExitCodes.Success;

            // Lower-casing makes prefixes case-insensitive, so "DNS:A.com" and "dns:A.com" both
            // pass; the part after the colon is not checked. An empty array passes, because All is
            // true on no elements.
            var success = alterNames
                .Select(x => x.ToLowerInvariant())
                .All(a => AlterNamePrefixMatchRegex.Match(a).Success);

            if (!success | invokeFail)
            {
                exitCode = WellKnownExitCodes.InputParametersMismatch;
                // Logs the names as given, not lower-cased, next to the upper-cased list of
                // allowed prefixes.
                Log.LogError(EventId, "Alter names prefixes doesn't match [allowedPrefixValues={prefixes},values={alterNames}]", PrefixesUnion.ToUpperInvariant(), alterNames);
            }

            return success;
        }
    }
}
