/*
 * Builds a self-signed certificate from command-line strings. Inputs are validated, then dates and
 * key options are parsed into a CertificateOperationRequest. CertificateUtils generates the
 * certificate, and the result is wrapped in a CertificatePairPackage and saved according to the
 * file extension. Each step that fails returns its exit code immediately, so later steps never run
 * on bad input. The context is updated with the package only after everything succeeds.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Certificates.CertificateGenerators;
using Certificates.Extensions;
using Certificates.Model.Request;
using Certificates.Model.Response;
using Certificates.Model.Types;
using CertificatesTool.Data;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using CertificatesTool.Output;
using Org.BouncyCastle.X509;
using static CertificatesTool.Extensions.ParseExtensions;

namespace CertificatesTool.Operation
{
    public class RunCertificateCreateSelfSigned : RunCommandBase
    {
        public RunCertificateCreateSelfSigned(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunCertificateCreateSelfSigned>(), KnownEvents.CreateSelfSigned)
        {
        }

        public int RunAndReturnExitCode([Required]string outFile,
            string outKey,
            string pwdFile,
            string encryptAlgorithm,
            [Required]string subject,
            string days,
            string notAfter,
            string notBefore,
            string keyLenght,
            string signingAlgorithm,
            string keyUsagesStr,
            string eKeyUsagesStr,
            bool isCA,
            CommandLineContext commandLineContext)
        {
           
            // Validation runs before any parsing. A missing subject or output file, or a password
            // file given without an encryption algorithm, stops the command before the request is
            // built.
            if (!ValidateInput(subject, outFile, pwdFile, encryptAlgorithm, out var exitCode))
            {
                return exitCode;
            }

            var passwordFinder = pwdFile.GetFilePasswordFinderOrDefault();
            var request = new CertificateOperationRequest(CertificatePurpose.ClientAndServer);
            Log.LogDebug(EventId, "Parsing not before [arg='{notBefore}'", notBefore);
            // The default passed here is today's local date at midnight. The start date must be
            // set first, because the default expiration below is computed from it.
            if (!this.ParseAndValidate(notBefore, nameof(notBefore), DateTime.Now.Date, out var notBeforeDate, out exitCode))
            {
                return exitCode;
            }
            request.StartDate = notBeforeDate;


            Log.LogDebug(EventId, "Parsing days [arg='{days}']", days);
            // Days defaults to 90. It is only used to compute the default value passed for
            // notAfter.
            if (!this.ParseAndValidate(days, nameof(days), 90, out var period, out exitCode))
            {
                return exitCode;
            }


            Log.LogDebug(EventId, "Parsing not after [arg='{notAfter}']", notAfter);

            // Example: a start at today's midnight and the 90-day default give a default
            // expiration exactly 90 days after that midnight.
            var defaultExpiration = request.StartDate.AddDays(period);
            if (!this.ParseAndValidate(notAfter, nameof(notAfter), defaultExpiration, out var expirationDate, out exitCode))
            {
                return exitCode;
            }

            request.Expiration = expirationDate;
            request.IsCACertificate = isCA;

            
            request.Subject = subject;
            Log.LogDebug(EventId, "Subject: [subject={subject}]", subject);
            if (!string.IsNullOrEmpty(outKey))
            {
                request.CertificateKeyFile = outKey;
                Log.LogDebug(EventId, "Key file: [file='{file}']", outKey);
            }
            
            request.CertificateFile = outFile;
            Log.LogDebug(EventId, "Certificate file: [file='{file}']", outFile);

            if (!string.IsNullOrEmpty(signingAlgorithm))
            {
                request.SigningAlgorithm = signingAlgorithm;
                Log.LogDebug(EventId, "Signing algorithm: [signingAlgorithm={signingAlgorithm}]", request.SigningAlgorithm);
            }

            if (!string.IsNullOrEmpty(keyLenght))
            {
                Log.LogDebug(EventId, "Parsing private key length [keyLength={keylength}]", keyLenght);
                // A null default is passed here. Unlike the key usages below, this parse has no
                // failure path that returns an exit code.
                request.KeyLength = keyLenght.ParseOrDefault(null);

                Log.LogDebug(EventId, "Key length: [keyLength={keylength}]", request.KeyLength);
            }


            CertificateKeyUsage keyUsage=default;
            if (!string.IsNullOrEmpty(keyUsagesStr))
            {
                Log.LogDebug(EventId, "Parsing key usages [usages={usages}]", keyUsagesStr);

                // The text is parsed into the flags value through ref. A failed parse ends the
                // command with InputParametersMismatch.
                if (!keyUsagesStr.TryParseEnumInt32FlagsList(ref keyUsage))
                {
                    Log.LogError(EventId, "Parsing key usages failed [usages={usages}]", keyUsagesStr);
                    return WellKnownExitCodes.InputParametersMismatch;
                }

                request.KeyUsage = keyUsage;
            }
            else
            {
                // Without explicit usages, the certificate gets digital signature, key
                // encipherment and data encipherment.
                request.KeyUsage = CertificateKeyUsage.DigitalSignature | CertificateKeyUsage.KeyEncipherment | CertificateKeyUsage.DataEncipherment;
            }

            CertificateExtendedKeyUsage extendedKeyUsage = default;
            if (!string.IsNullOrEmpty(eKeyUsagesStr))
            {
                Log.LogDebug(EventId, "Parsing extended key usage [eusage={eusage}]", eKeyUsagesStr);
                if (!eKeyUsagesStr.TryParseEnumInt32FlagsList(ref extendedKeyUsage))
                {
                    Log.LogError(EventId, "Parsing extended key usages failed [eusages={eusages}]", eKeyUsagesStr);
                    return WellKnownExitCodes.InputParametersMismatch;
                }

                request.ExtendedKeyUsage = extendedKeyUsage;
            }
            else
            {
                // The default extended usages allow both server and client authentication, in line
                // with the ClientAndServer purpose given to the request.
                request.ExtendedKeyUsage = CertificateExtendedKeyUsage.ServerAuthentication | CertificateExtendedKeyUsage.ClientAuthentication;
            }

            Log.LogInformation(EventId, "Creating self-signed certificate...");

            BouncyCertificateOperationResponse bouncyResponse = CertificateUtils.CreateCertificate(request);
         
            // The package takes the output paths, the encryption algorithm and the password
            // finder. Its chain holds only the newly generated certificate.
            var package = new CertificatePairPackage(outFile, outKey, null, encryptAlgorithm) { Password = passwordFinder };
            var chain = new List<X509Certificate>() { bouncyResponse.Certificate };
            package.SetBChain(new BChainCollection(chain));

            package.BPrivateKey = bouncyResponse.BouncyRequest.IssuerKeyPair;


            // Both checks run on the filled package. Because of short-circuiting,
            // EnsureExpectedOutput runs only when the target type check passes.
            if (!EnsureTargetCertificateType(package, out exitCode)
                || !EnsureExpectedOutput(package, out exitCode))
            {
                return exitCode;
            }

            // The private key written here is taken from the subject key pair of the generated
            // request.
            if (!SaveByExtension(package, bouncyResponse.Certificate, chain, bouncyResponse.BouncyRequest.SubjectKeyPair.Private, out exitCode))
            {
                return exitCode;
            }
            
            // Reached only after a successful save.
            UpdateContextInfo(commandLineContext, package);

            return WellKnownExitCodes.Success;
        }


        /// <summary>
        /// Requires subject and outFile. A password file, when given, must exist and then also
        /// requires an algorithm. Returns false with the exit code of the first check that fails.
        /// </summary>
        public bool ValidateInput(string subject, string outFile, string pwdFile, string algorithm, out int exitCode)
        {
            if (!ValidateRequiredParameter(subject, nameof(subject), out exitCode))
            {
                return false;
            }

            if (!ValidateRequiredParameter(outFile, nameof(outFile), out exitCode))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(pwdFile))
            {

                if (!VerifyFileExistance(pwdFile, nameof(pwdFile), out exitCode))
                {
                    return false;
                }

                if (!ValidateRequiredParameter(algorithm, nameof(algorithm), out exitCode))
                {
                    return false;
                }

            }

            return true;
        }
    }
}
