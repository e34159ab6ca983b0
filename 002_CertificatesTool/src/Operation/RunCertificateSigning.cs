using System.Collections.Generic;
using System.Linq;
using Certificates.CertificateGenerators;
using CertificatesTool.Data;
using CertificatesTool.Output;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Operation
{
    public class RunCertificateSigning : RunCommandBase
    {
        public RunCertificateSigning(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateSigning>(), KnownEvents.CertificateSigning)
        {
        }

        /// <summary>
        /// Issues a certificate for the request by the issuer over the period and saves it, the
        /// issuer's chain and the intermediates following unless the chain is left out. Returns 0
        /// or the exit code of the first failed step.
        /// </summary>
        public int SignAndReturnExitCode(SignCertificateArgs args, CommandLineContext commandLineContext)
        {
            var settings = args.Settings;
            if (!TryParseCertificateSettings(settings, out var exitCode)
                || !EnsurePeriodIsValid(settings.StartDate, settings.Expiration, out exitCode))
            {
                return exitCode;
            }

            // The input must be a request; a key given with it goes into the output.
            var request = args.InCertificate;
            request.BouncyRequired();
            request.Expectation.ExpectedMainFileFormat = FileFormat.CSR;
            if (!EnsureGoodData(request, settings, out exitCode))
            {
                return exitCode;
            }

            // The issuer is checked over the period, as a CA and against its key, unless trusted.
            var issuer = args.Issuer;
            issuer.BouncyRequired();
            issuer.Expectation.SkipVerification = args.IsTrusted;
            if (!EnsureGoodData(issuer, settings, out exitCode))
            {
                return exitCode;
            }

            foreach (var intermediate in args.Intermediates)
            {
                intermediate.Expectation.IsInput = true;
                intermediate.Expectation.IsMainFileRequired = true;
                intermediate.BouncyRequired();
                if (!EnsureGoodData(intermediate, null, out exitCode))
                {
                    return exitCode;
                }
            }

            var output = args.OutCertificate;
            output.BouncyRequired();
            if (!EnsureGoodData(output, null, out exitCode))
            {
                return exitCode;
            }

            Log.LogInformation(EventId, "Signing certificate request [subject={subject}, issuer={issuer}]", request.CSR.GetCertificationRequestInfo().Subject, issuer.BCertificate.SubjectDN);

            X509Certificate certificate;
            try
            {
                certificate = CertificateUtils.SignCertificate(request.CSR, issuer.BCertificate, issuer.BPrivateKey.Private, settings.StartDate, settings.Expiration);
            }
            catch (System.Exception ex)
            {
                return ErrorGenerateCertificate(ex);
            }

            var chain = new List<X509Certificate> { certificate };
            if (args.Chain)
            {
                chain.AddRange(issuer.BChain);
                chain.AddRange(args.Intermediates.SelectMany(x => x.BChain));
            }

            if (!SaveByExtension(output, certificate, chain, request.BPrivateKey?.Private, out exitCode))
            {
                return exitCode;
            }

            output.SetBChain(new BChainCollection(chain));
            output.BPrivateKey = request.BPrivateKey;

            return UpdateContextInfo(commandLineContext, output);
        }
    }
}
