/*
 * Checks that a private key file belongs to a certificate file. Both packages are loaded in
 * BouncyCastle form and validated, and a package that yields no certificate is rejected as an
 * unsupported format. Only then is the key matched against the certificate.
 */
using Certificates.Extensions;
using CertificatesTool.Data;
using CertificatesTool.Output;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.Operation
{
    public class RunCertificateVerifyKeyMatchCertificate : RunCommandBase
    {
        public RunCertificateVerifyKeyMatchCertificate(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateVerifyKeyMatchCertificate>(), KnownEvents.CertificateKeyMatchCertificate)
        {
        }

        /// <summary>
        /// 0 when the key is the private key of the certificate, -103 when it is not.
        /// </summary>
        public int VerifyAndReturnExitCode(VerifyKeyMatchCertificateArgs args, CommandLineContext commandLineContext)
        {
            var certificate = args.InCertificate;
            var key = args.InKey;
            certificate.BouncyRequired();
            key.BouncyRequired();

            // The certificate package is checked first; if it fails, the key is never checked and
            // the certificate's exit code is returned.
            if (!EnsureGoodData(certificate, null, out var exitCode) || !EnsureGoodData(key, null, out exitCode))
            {
                return exitCode;
            }

            // Passing the checks does not ensure that a certificate was loaded, so a missing one
            // is reported here rather than reaching the match.
            if (certificate.BCertificate is null)
            {
                return ErrorUnappreciatedFormat(certificate.MainFileName, certificate.MainFileCmdParameterName);
            }

            if (!key.BPrivateKey.VerifyKeyMatchCertificate(certificate.BCertificate))
            {
                return ErrorVerification(key.PrivateKeyFileName, key.PrivateKeyCmdParameterName, "key doesn't match certificate");
            }

            Log.LogInformation(EventId, "The key matches the certificate [certificate='{certificate}', key='{key}']", certificate.MainFileName, key.PrivateKeyFileName);
            return WellKnownExitCodes.Success;
        }
    }
}
