/*
 * Converts a loaded certificate package into the output package's format. The input is prepared
 * for BouncyCastle use, both packages are checked, and the certificate, chain and private key are
 * written through SaveByExtension. Each base-class check returns false with an exit code, which is
 * returned at once.
 */
using Certificates.Model.Response;
using CertificatesTool.Data;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using CertificatesTool.Output;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Operation
{
    public class RunCertificateConvert : RunCommandBase
    {
        public RunCertificateConvert(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateConvert>(), KnownEvents.CertificateConvertionEventId)
        {
        }

        public int RunAndReturnExitCode(ConvertCertificateArgs args)
        {
            var pkg = args.InCertificate;
            pkg.BouncyRequired();


            if (!EnsureGoodData(pkg, null, out var exitCode))
            {
                return exitCode;
            }

            if (!EnsureGoodData(args.OutCertificate, null, out exitCode))
            {
                return exitCode;
            }

            // The private key is optional: when the input package has no key pair, null is passed
            // instead.
            if (!SaveByExtension(args.OutCertificate, pkg.BCertificate, pkg.BChain, pkg.BPrivateKey?.Private, out exitCode))
            {
                return exitCode;
            }

            Log.LogInformation(EventId, "Conversion completed.");

            return WellKnownExitCodes.Success;
        }
    }
}
