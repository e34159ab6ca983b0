/*
 * Exports certificates from a Windows store to files. The public method checks the output package,
 * defaults the folder and the count limit, validates the arguments and parses the store name and
 * location. ExportCertificates then reads every certificate in the store and filters by
 * thumbprint, name, CA flag or nothing, in that priority. It caps the result at the limit and
 * writes either one combined file or one file per certificate. Per-certificate export copies the
 * output package for each certificate, adds the chain it can build, picks a file name that does
 * not clash, and saves through SaveByExtension. The number exported is logged and, in JSON mode,
 * becomes the payload.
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
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

#endregion

namespace CertificatesTool.Operation
{
    public class RunWindowsCertificateStorage_Export : RunCommandBase
    {
        #region Ctor

        public RunWindowsCertificateStorage_Export(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<RunWindowsCertificateStorage_Export>(), KnownEvents.WindowsCertificateStorage_Export)
        {
        }

        #endregion

        #region Export

        /// <summary>
        /// top is text: an empty or non-numeric value means no limit, and all matters only to
        /// validation, since selection falls back to every certificate when no thumbprint, name or
        /// CA flag is given.
        /// </summary>
        public int ExportAndReturnExitCode([Required] string storeNameStr, [Required] string storeLocationStr, string dir, string name, string thumb, CertificatePairPackage outPackage,
                                           bool all, bool ca, bool ignoreExportErrors, string top, bool singleFile, CommandLineContext commandLineContext)
        {
            outPackage.BouncyRequired();

            if (!EnsureGoodData(outPackage, null, out var exitCode))
            {
                return exitCode;
            }

            if (string.IsNullOrEmpty(dir))
            {
                dir = Directory.GetCurrentDirectory();
            }

            // For example, "10" limits the export to 10 certificates, "abc" gives int.MaxValue,
            // and "-1" parses, so Take returns no certificates.
            if (string.IsNullOrEmpty(top) || !int.TryParse(top, out var intTopResult))
            {
                intTopResult = int.MaxValue;
            }

            if (!ValidateInput(storeNameStr, storeLocationStr, name, thumb, all, ca, out exitCode))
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

            if (!Enum.TryParse(storeLocationStr, ignoreCase: true, out StoreLocation storeLocation) || !Enum.IsDefined(storeLocation))
            {
                exitCode = WellKnownExitCodes.ParseError;

                Log.LogError(EventId, "Parsing windows StoreLocation failed [sl={storelocation}, code={exitCode}]", storeLocationStr, exitCode);

                return exitCode;
            }

            Log.LogDebug(EventId, "Get certificates from 'Windows Certificate Storage' [store={store}, location={location}]", storeName, storeLocation);

            var count = ExportCertificates(dir, name, thumb, outPackage, ca, ignoreExportErrors, out exitCode, intTopResult, storeName, storeLocation, singleFile);

            // With ignoreExportErrors the exit code is Success whatever the export returned,
            // including single-file results.
            if (ignoreExportErrors)
            {
                exitCode = WellKnownExitCodes.Success;
            }

            if (commandLineContext.FormatManager.IsJson)
            {
                // The JSON payload is only the exported count, not the file paths.
                commandLineContext.Payload = count;
            }

            Log.LogInformation(EventId, "Exported certificates [count={count}, exitCode={exitCode}]", count, exitCode);

            return exitCode;
        }

        #endregion

        #region Private API

        private int ExportCertificates(string dir, string name, string thumb, CertificatePairPackage outPackage, bool ca, bool ignoreExportErrors, out int exitCode,
                                       int limit, StoreName storeName, StoreLocation storeLocation, bool singleFile)
        {
            var storeCertificates = WindowsCertificateStorage.GetAllStorageCertificates(storeName, storeLocation);

            var selectionMode = DetectCertificateSelectionMode(thumb, name, ca);

            var count = 0;

            var certs = Enumerable.Empty<X509Certificate2>();

            switch (selectionMode)
            {
                case CertificateSelectionMode.Thumbprint:
                    // Thumbprints compare ignoring case, so lowercase hex input still matches.
                    certs = storeCertificates.Where(cert => string.Equals(cert.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase));
                    break;

                case CertificateSelectionMode.Name:
                    // Name matching uses an invariant-culture, case-sensitive compare against the
                    // friendly or common name.
                    certs = storeCertificates.Where(cert => string.Equals(cert.GetFriendlyNameOrCommonName(), name, StringComparison.InvariantCulture));
                    break;

                case CertificateSelectionMode.CA:
                    certs = storeCertificates.Where(cert => cert.IsCa());
                    break;

                case CertificateSelectionMode.All:
                    certs = storeCertificates;
                    break;
            }

            // One file is written when asked for, or when more than one certificate matches and an
            // output name was given; the count is taken before the limit, so 3 matches with top 1
            // and a name still take the single-file path.
            singleFile = singleFile || (certs.Count() > 1 && !string.IsNullOrEmpty(outPackage.MainFileName));

            exitCode = singleFile ? ExportCertificatesIntoSingleFile(certs.Take(limit), dir, outPackage, ref count) :
                                    ExportCertificatesIntoSeparateFiles(certs.Take(limit), dir, outPackage, ignoreExportErrors, ref count);
            return count;
        }

        private int ExportCertificatesIntoSingleFile(IEnumerable<X509Certificate2> certs, string dir, CertificatePairPackage outPackage, ref int exportedCount)
        {
            var file = Path.Combine(dir, outPackage.MainFileName);

            // Creates the target's parent folder, including missing intermediate folders.
            new FileInfo(file).Directory.Create();

            X509Certificate2Collection collection;

            // Only the Pfx and Pem output types write a file here.
            switch (outPackage.GetOutputFileExtension())
            {
                case FileCertificateType.Pfx:
                    {
                        collection = new X509Certificate2Collection();

                        foreach (var cert in certs)
                        {
                            // A certificate that cannot be exported as PFX is rebuilt from its
                            // public certificate PEM, so only its public part goes into the
                            // collection.
                            collection.Add(cert.IsPfxExportable() ? cert : X509Certificate2.CreateFromPem(cert.ExportCertificatePem()));
                        }

                        // The PFX is protected with the password from the output package's
                        // password finder.
                        File.WriteAllBytes(file, collection.Export(X509ContentType.Pfx, outPackage.Password.GetPasswordAsString()));
                        break;
                    }

                case FileCertificateType.Pem:
                    {
                        collection = new X509Certificate2Collection(certs.ToArray());
                        // The PEM file holds only the certificate PEMs, with no private keys.
                        File.WriteAllText(file, collection.ExportCertificatePems());
                        break;
                    }
            }

            // All certificates in the limited sequence are counted together after the write; an
            // exception while writing propagates and leaves the count unchanged.
            exportedCount += certs.Count();

            return WellKnownExitCodes.Success;
        }

        private int ExportCertificatesIntoSeparateFiles(IEnumerable<X509Certificate2> certs, string dir, CertificatePairPackage outPackage, bool ignoreExportErrors, ref int exportedCount)
        {
            var result = WellKnownExitCodes.Success;

            foreach (var cert in certs)
            {
                try
                {
                    // A fresh package per certificate keeps the chain, file name and HasMainFile
                    // set by ExportCert from carrying over to the next certificate.
                    var oPackage = new CertificatePairPackage(outPackage.MainFileName, outPackage.PrivateKeyFileName, outPackage.PasswordFileName, outPackage.Algorithm)
                    {
                        MainFileCmdParameterName = outPackage.MainFileCmdParameterName,
                        PrivateKeyCmdParameterName = outPackage.PrivateKeyCmdParameterName,
                        Expectation = outPackage.Expectation
                    };

                    // The first failure is kept, so a later success does not hide it.
                    var certResult = ExportCert(cert, dir, oPackage);
                    if (certResult == WellKnownExitCodes.Success)
                    {
                        exportedCount++;
                    }
                    else if (result == WellKnownExitCodes.Success)
                    {
                        result = certResult;
                    }
                }
                catch (Exception ex)
                {
                    // An exception sets FileOperationError even over an earlier failure code,
                    // unless errors are ignored; either way the loop moves on to the next
                    // certificate.
                    if (!ignoreExportErrors)
                    {
                        result = WellKnownExitCodes.FileOperationError;
                    }

                    Log.LogError(EventId, ex, "Certificate export failed [cert='{name}']", cert.GetFriendlyNameOrCommonName());
                }
            }
            return result;
        }

        private enum CertificateSelectionMode
        {
            Thumbprint,
            Name,
            CA,
            All
        }

        /// <summary>
        /// Priority is thumbprint, then name, then CA; for example, a thumbprint given together
        /// with ca selects Thumbprint.
        /// </summary>
        private CertificateSelectionMode DetectCertificateSelectionMode(string thumb, string name, bool ca)
        {
            if (!string.IsNullOrEmpty(thumb))
            {
                return CertificateSelectionMode.Thumbprint;
            }

            if (!string.IsNullOrEmpty(name))
            {
                return CertificateSelectionMode.Name;
            }

            if (ca)
            {
                return CertificateSelectionMode.CA;
            }

            return CertificateSelectionMode.All;
        }

        /// <summary>
        /// Creates the folder if needed, derives a non-clashing file path, builds the chain, and
        /// sets the package's MainFileName to that path only while checking and saving. The finally
        /// block restores the caller's name.
        /// </summary>
        private int ExportCert(X509Certificate2 cert, string dir, CertificatePairPackage package)
        {
            var hasMainFile = !string.IsNullOrEmpty(package.MainFileName);

            if (!Directory.Exists(dir))
            {
                Log.LogDebug(EventId, "Creating directory... [dir='{dir}']", dir);
                // The DirectoryInfo returned by CreateDirectory shows whether the folder now
                // exists.
                if (!Directory.CreateDirectory(dir).Exists)
                {
                    Log.LogError(EventId, "Creating directory failed [dir='{dir}']", dir);
                    return WellKnownExitCodes.FileOperationError;
                }
            }

            string file;
            string fileName;
            string desiredFileName;

            if (!hasMainFile)
            {
                // Without an output name the file is named after the certificate: "noname" when
                // the name is empty, with "*" replaced by "_", and the package's output type added
                // as the extension.
                var friendlyName = cert.GetFriendlyNameOrCommonName();

                if (string.IsNullOrEmpty(friendlyName))
                {
                    friendlyName = "noname";
                }

                friendlyName = friendlyName.Replace("*", "_");

                file = friendlyName + "." + package.GetOutputFileExtension();
                file = Path.Combine(dir, file);
            }
            else
            {
                file = Path.Combine(dir, package.MainFileName);
            }

            // Only the file name part of this path is used below, since CreateUniqueFileName gets
            // the folder separately.
            file = Path.Combine(Directory.GetCurrentDirectory(), file);

            if (string.IsNullOrEmpty(dir))
            {
                dir = Directory.GetCurrentDirectory();
            }

            fileName = Path.GetFileName(file);

            // For example, if "site.pem" already exists in dir, this yields the path for
            // "site_1.pem".
            file = FileExtensions.CreateUniqueFileName(dir, fileName, changeExt: true);

            desiredFileName = package.MainFileName;

            try
            {
                var chainCerts = new List<X509Certificate2> { cert };

                try
                {
                    // Chain building uses offline revocation checks; any failure is swallowed, so
                    // the leaf alone is exported.
                    CertificateChain.GetChainWithValidation(cert, X509RevocationMode.Offline, X509RevocationFlag.EntireChain, X509VerificationFlags.NoFlag, out var chain);

                    chainCerts.AddRange(chain.Select(x => x.Certificate));
                }
                catch (Exception)
                {
                    // NOOP: ignored
                }

                package.SetWinChain(chainCerts);

                package.HasMainFile = true;
                package.MainFileName = file;

                // The package is checked only after its main file name points at the unique path.
                if (!EnsureGoodData(package, null, out var exitCode))
                {
                    return exitCode;
                }

                // Saves the BouncyCastle certificate, chain and private key, passing null for the
                // key when the package has no key pair.
                if (!SaveByExtension(package, package.BCertificate, package.BChain, package.BPrivateKey?.Private, out exitCode))
                {
                    return exitCode;
                }

                Log.LogInformation(EventId, "Certificate exported to the file successfuly [file='{file}']", package.MainFileName);
            }
            finally
            {
                package.MainFileName = desiredFileName;
            }
            return WellKnownExitCodes.Success;
        }

        #endregion

        #region Validations

        /// <summary>
        /// Store name and location are always required; a friendly name or thumbprint is required
        /// only when neither all nor ca is set.
        /// </summary>
        private bool ValidateInput(string storeNameStr, string storeLocationStr, string name, string thumb, bool all, bool ca, out int exitCode)
        {

            if (!ValidateRequiredParameter(storeNameStr, "StoreName", out exitCode))
            {
                return false;
            }

            if (!ValidateRequiredParameter(storeLocationStr, "StoreLocation", out exitCode))
            {
                return false;
            }

            if (!all && !ca)
            {
                if (!ValidateAtLeastOneIsRequired(name, thumb, "FriendlyName", "thumb", out exitCode))
                {
                    return false;
                }
            }

            return true;
        }


        #endregion
    }
}
