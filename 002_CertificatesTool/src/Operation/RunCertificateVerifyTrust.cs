using System;
using System.Security.Cryptography.X509Certificates;
using Certificates.Operation.Windows;
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.Operation
{
    public class RunCertificateVerifyTrust : RunCommandBase
    {
        public RunCertificateVerifyTrust(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateVerifyTrust>(), KnownEvents.CertificateVerifyTrust)
        {
        }

        /// <summary>
        /// A certificate without revocation data (no CRL point, or none cached when offline) is not
        /// taken as revoked; a revoked one still makes the chain untrusted.
        /// </summary>
        private const X509VerificationFlags IgnoreRevocationUnknown = X509VerificationFlags.IgnoreEndRevocationUnknown
            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreRootRevocationUnknown;

        /// <summary>
        /// Builds the chain of the certificate within the system's stores: 0 when it is trusted,
        /// -103 when it is not, -101 for an unknown revocation mode (Offline when omitted).
        /// </summary>
        public int ValidateAndReturnExitCode(CertificatePairPackage package, string revocationMode, bool simplify, CommandLineContext commandLineContext)
        {
            var mode = X509RevocationMode.Offline;
            if (!string.IsNullOrEmpty(revocationMode) && !Enum.TryParse(revocationMode, ignoreCase: true, out mode))
            {
                Log.LogError(EventId, "Parsing revocation mode failed [mode={mode}, code={exitCode}]", revocationMode, WellKnownExitCodes.ParseError);
                return WellKnownExitCodes.ParseError;
            }

            package.WindowsRequired();
            if (!EnsureGoodData(package, null, out var exitCode))
            {
                return exitCode;
            }

            var isTrusted = CertificateChain.GetChainWithValidation(package.WinCertificate, mode, X509RevocationFlag.EntireChain, IgnoreRevocationUnknown, out var chainElements);
            package.ChainElements = chainElements;
            var result = isTrusted ? "TRUSTED" : "UNTRUSTED";

            if (simplify)
            {
                Log.LogInformation(EventId, "{result}", result);
            }
            else
            {
                for (int i = 0; i < chainElements.Length; i++)
                {
                    chainElements[i].DisplayValidationElementInfo(i, Log, EventId);
                }

                Log.LogInformation(EventId, "Certificate chain trust [result={result}, revocation={mode}]", result, mode);
            }

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = result;
            }

            return isTrusted ? WellKnownExitCodes.Success : WellKnownExitCodes.CertificateVerificationError;
        }
    }
}
