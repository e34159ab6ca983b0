/*
 * Merges the certificates of several input files into one output. Each input is loaded in
 * BouncyCastle form and checked by the shared package checks; its chain is collected, and the
 * first private key found is kept. Repeated certificates are then dropped, and the result is saved
 * in the format that the output's extension selects. A failing step returns its exit code before
 * the output is written.
 */
using System.Collections.Generic;
using System.Linq;
using Certificates.Extensions;
using CertificatesTool.Data;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Operation
{
    internal class RunCertificateMerge : RunCommandBase
    {
        public RunCertificateMerge(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateMerge>(), KnownEvents.CertificateMerge)
        {
        }

        /// <summary>
        /// Writes the certificates of every input, in the order given and without repeats, with the
        /// first private key found, into the output by its extension. Every input is loaded before
        /// anything is written.
        /// </summary>
        public int RunAndReturnExitCode(CertificateMergeArgs args)
        {
            var certificates = new List<X509Certificate>();
            AsymmetricCipherKeyPair keyPair = null;
            int exitCode;

            foreach (var file in args.InputFiles)
            {
                var input = new CertificatePairPackage(file, null, null) { MainFileCmdParameterName = "--in", Expectation = { IsInput = true, IsMainFileRequired = true } };
                input.BouncyRequired();
                if (!EnsureGoodData(input, null, out exitCode))
                {
                    return exitCode;
                }

                // A null chain adds nothing, so an input may contribute no certificates; an empty
                // result is caught once, after the loop.
                certificates.AddRange(input.BChain ?? []);
                keyPair ??= input.BPrivateKey;
            }

            // Distinct keeps the first occurrence of each certificate, so input order survives.
            // For example, signed.pem then a.pem gives the leaf, the CA, then a.pem's certificate.
            var chain = certificates.Distinct(new X509CertificateEqualityComparer()).ToList();
            if (chain.Count == 0)
            {
                return ErrorUnappreciatedFormat(string.Join(", ", args.InputFiles), "--in");
            }

            // The output may overwrite an existing file.
            var output = new CertificatePairPackage(args.OutFile, null, null) { MainFileCmdParameterName = "--out", Expectation = { IsMainFileRequired = true, AllowOverwrite = true } };
            // chain[0] is saved as the main certificate, with the rest as its chain.
            if (!EnsureGoodData(output, null, out exitCode)
                || !SaveByExtension(output, chain[0], chain, keyPair?.Private, out exitCode))
            {
                return exitCode;
            }

            Log.LogInformation(EventId, "Certificates merged [count={count}, file='{file}']", chain.Count, args.OutFile);
            return WellKnownExitCodes.Success;
        }
    }
}
