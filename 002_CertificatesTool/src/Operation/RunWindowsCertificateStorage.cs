/*
 * Runs Windows certificate store commands: installing a package's certificate into a chosen store,
 * and listing the store names and locations the runtime defines. The install path checks the
 * package, checks both store strings, parses them into StoreName and StoreLocation, and only then
 * writes to the store. Each check returns its own exit code on failure, so a bad argument never
 * reaches the store. The list commands log the enum names and, in JSON output mode, also place the
 * name array in the command line context as the payload.
 */
#region USING

using Microsoft.Extensions.Logging;
using CertificatesTool.Data;
using CertificatesTool.Output;
using Certificates.Operation.Windows;
using System;
using System.Security.Cryptography.X509Certificates;

#endregion

namespace CertificatesTool.Operation
{
    public class RunWindowsCertificateStorage : RunCommandBase
    {
        #region Ctor

        public RunWindowsCertificateStorage(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunWindowsCertificateStorage>(), KnownEvents.WindowsCertificateStorageEventId)
        {
        }

        #endregion

        #region Certificates install

        /// <summary>
        /// Steps run in a fixed order: package check, required strings, StoreName parse,
        /// StoreLocation parse, install; the first failure returns its code.
        /// </summary>
        public int InstallAndReturnExitCode(CertificatePairPackage package, string storeNameStr, string storeLocationStr)
        {
            package.WindowsRequired();

            if (!EnsureGoodData(package, null, out var exitCode))
            {
                return exitCode;
            }

            if (!ValidateInput(storeNameStr, storeLocationStr, out exitCode))
            {
                return exitCode;
            }

            Log.LogDebug(EventId, "Parsing windows StoreName & StoreLocation [sn={storename}; sl={storelocation}]", storeNameStr, storeLocationStr);

            // Parsing ignores case, so "my" and "My" both select StoreName.My; a numeric string
            // must be the value of a defined member.
            if (!Enum.TryParse(storeNameStr, ignoreCase: true, out StoreName storeName) || !Enum.IsDefined(storeName))
            {
                exitCode = WellKnownExitCodes.ParseError;

                Log.LogError(EventId, "Parsing windows StoreName failed [sn={storename}; code={exitCode}]", storeNameStr, exitCode);

                return exitCode;
            }

            // For example, "currentuser" parses to CurrentUser, while "5" parses to a number that
            // is not a defined member and so gives ParseError.
            if (!Enum.TryParse(storeLocationStr, ignoreCase: true, out StoreLocation storeLocation) || !Enum.IsDefined(storeLocation))
            {
                exitCode = WellKnownExitCodes.ParseError;

                Log.LogError(EventId, "Parsing windows StoreLocation failed [sl={storelocation}; code={exitCode}]", storeLocationStr, exitCode);

                return exitCode;
            }

            Log.LogDebug(EventId, "Installing certificate to the 'Windows Certificate Storage' [store={store}, location={location}]",
                                   storeName, storeLocation);

            // The store write uses the package's Windows certificate; success is logged with its
            // subject.
            WindowsCertificateStorage.InstallCertificate(package.WinCertificate, storeName, storeLocation);

            Log.LogInformation(EventId, "The certificate installed to the 'Windows Certificate Storage' [subject={subject}, store={store}, location={location}]",
                                         package.WinCertificate.Subject, storeName, storeLocation);
            return WellKnownExitCodes.Success;
        }

        public int RunListWindowStoreLocations(CommandLineContext commandLineContext)
        {
            Log.LogDebug(EventId, "List windows store locations");

            var storeLocations = GetWindowsCertificatesStoreLocation();

            // Names are joined for the log line, giving "CurrentUser | LocalMachine" for store
            // locations.
            var storeLocationsStr = string.Join(" | ", storeLocations);

            if (commandLineContext.FormatManager.IsJson)
            {
                // In JSON mode the payload is the array itself; in text mode the log line is the
                // only output.
                commandLineContext.Payload = storeLocations;
            }

            Log.LogInformation(EventId, storeLocationsStr);
            return WellKnownExitCodes.Success;
        }

        public int RunListWindowsStoreNames(CommandLineContext commandLineContext)
        {
            Log.LogDebug(EventId, "List windows store names");

            var storeNames = GetWindowsCertificatesStoreName();

            var storeNamesStr = string.Join(" | ", storeNames);

            if (commandLineContext.FormatManager.IsJson)
            {
                commandLineContext.Payload = storeNames;
            }

            Log.LogInformation(EventId, storeNamesStr);

            return WellKnownExitCodes.Success;
        }

        private static string[] GetWindowsCertificatesStoreLocation()
        {
            // Enum.GetNames returns the names ordered by their underlying values.
            return Enum.GetNames(typeof(StoreLocation));
        }

        private static string[] GetWindowsCertificatesStoreName()
        {
            return Enum.GetNames(typeof(StoreName));
        }

        #endregion

        #region Validations

        /// <summary>
        /// StoreName is checked first, so when both strings are missing the exit code comes from
        /// the StoreName check.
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
