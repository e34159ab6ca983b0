/*
 * Lists certificates in a Windows store: it checks and parses the store name and location, reads
 * every certificate there (optionally only CA certificates), and logs a thumbprint and name table.
 * In JSON output mode it also places the thumbprint and name pairs in the command line context as
 * the payload. Errors in the store arguments return their exit codes before the store is read.
 */
#region USING

using Microsoft.Extensions.Logging;
using CertificatesTool.Data;
using CertificatesTool.Data.Response;
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Certificates.Extensions;
using Certificates.Operation.Windows;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

#endregion

namespace CertificatesTool.Operation
{
    public class RunWindowsCertificateStorage_List : RunCommandBase
    {
        #region Ctor

        public RunWindowsCertificateStorage_List(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunWindowsCertificateStorage_List>(), KnownEvents.WindowsCertificateStorage_List)
        {
        }

        #endregion

        #region List certificates

        public int ListAndReturnExitCode(string storeNameStr, string storeLocationStr, bool caOnly, CommandLineContext commandLineContext)
        {
            if (!ValidateInput(storeNameStr, storeLocationStr, out var exitCode))
            {
                return exitCode;
            }

            Log.LogDebug(EventId, "Parsing windows StoreName & StoreLocation [sn={storename}, sl={storelocation}]", storeNameStr, storeLocationStr);

            if (!Enum.TryParse(storeNameStr, ignoreCase: true, out StoreName storeName) || !Enum.IsDefined(storeName))
            {
                exitCode = WellKnownExitCodes.ParseError;

                Log.LogError(EventId, "Parsing windows StoreName failed [sn={storename}, code={exitCode}]", storeNameStr, exitCode);

                return exitCode;
            }

            // For example, "LocalMachine" and "localmachine" both parse, while an undefined
            // numeric value fails the IsDefined check and gives ParseError.
            if (!Enum.TryParse(storeLocationStr, ignoreCase: true, out StoreLocation storeLocation) || !Enum.IsDefined(storeLocation))
            {
                exitCode = WellKnownExitCodes.ParseError;

                Log.LogError(EventId, "Parsing windows StoreLocation failed [sl={storelocation}, code={exitCode}]", storeLocationStr, exitCode);

                return exitCode;
            }

            Log.LogDebug(EventId, "Getting all certificates from storage [store={storename}, location={location}]", storeName, storeLocation);

            // The CA filter is a deferred Where, so the sequence is evaluated again for the log
            // loop and for the JSON payload.
            var certs = !caOnly ? WindowsCertificateStorage.GetAllStorageCertificates(storeName, storeLocation) :
                                  WindowsCertificateStorage.GetAllStorageCertificates(storeName, storeLocation).Where(cert => cert.IsCa());


            // A 40-character SHA-1 thumbprint plus " | " is 43 characters, so padding the header
            // to 43 places "Name" over the name column.
            Log.LogInformation(EventId, "Thumbprint".PadRight(43) + "Name");

            foreach (var cert in certs)
            {
                Log.LogInformation(EventId, "{thumbprint} | {name}", cert.Thumbprint, cert.GetFriendlyNameOrCommonName());
            }

            if (commandLineContext.FormatManager.IsJson)
            {
                // The payload is a deferred Select, evaluated when the output is written.
                commandLineContext.Payload = certs.Select(cert => new
                {
                    Thumbprint = cert.Thumbprint,
                    Name = !string.IsNullOrEmpty(cert.FriendlyName) ? cert.FriendlyName : cert.GetFriendlyNameOrCommonName()
                });
            }
            return WellKnownExitCodes.Success;
        }
        #endregion

        #region Validations

        /// <summary>
        /// StoreName is checked before StoreLocation, so the first missing value decides the exit
        /// code.
        /// </summary>
        public bool ValidateInput(string storeNameStr, string storeLocationStr, out int exitCode)
        {
            if (!ValidateRequiredParameter(storeNameStr, "StoreName", out exitCode))
            {
                return false;
            }

            if (!ValidateRequiredParameter(storeLocationStr, "StoreLocation", out exitCode))
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
