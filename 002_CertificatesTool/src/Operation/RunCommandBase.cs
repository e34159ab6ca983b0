/*
 * Checks command line parameters and loads, verifies, converts and saves certificate packages for
 * the command classes that derive from this base. Most checks return true or false and report a
 * process exit code through an out parameter, and each failure is logged under the shared EventId.
 * EnsureGoodData sets the usual order. A package already loaded is accepted as is. An input
 * package is loaded in the order password, main file, then private key. An output package has its
 * targets checked, then verification and format conversion run.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using Microsoft.Extensions.Logging;
using CertificatesTool.Data;
using System.Collections.Generic;
using System.ComponentModel;
using Certificates.BouncyCastle;
using Certificates.Extensions;
using System.Security.Cryptography.X509Certificates;
using CertificatesTool.Output;
using CertificatesTool.Extensions;
using CertificatesTool.Data.Response;
using System.Globalization;
using Org.BouncyCastle.Asn1.Pkcs;
using System.IO;
using System.Linq;

namespace CertificatesTool.Operation;

/// <summary>
/// This class is base for processing of command parameters included
/// certificate mangment parameters like DN's and locations. Same approach
/// works for both main input and ouput files (certificate/CSR/Key)
/// </summary>
public abstract class RunCommandBase : IDisposable
{
    /// <summary>
    /// Makes sure the cleanup in Dispose(bool) runs at most once per instance, whether Dispose or
    /// the finalizer reaches it first.
    /// </summary>
    bool _isDisposed = false;

    /// <summary>
    /// Used by every validation, load, save and display helper. It is disposed with this object
    /// when it implements IDisposable.
    /// </summary>
    protected ILogger Log { get; set; }
    /// <summary>
    /// Attached to every log entry this class writes, so all entries from one command can be
    /// grouped together.
    /// </summary>
    public EventId EventId { get; }
    protected List<string> Errors { get; }

    public RunCommandBase(ILogger logger, EventId eventId)
    {
        this.Log = logger;
        this.EventId = eventId;
        Errors = new List<string>();
    }

    /// <summary>
    /// The finalizer passes false, so the logger is not touched during finalization.
    /// </summary>
    ~RunCommandBase() {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // After an explicit Dispose, the finalizer would have nothing left to do, so it is
        // suppressed.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool isDisposing)
    {
        if (!_isDisposed)
        {
            // The base class takes ownership of the logger given to the constructor. It disposes
            // it only on an explicit Dispose, never from the finalizer.
            if (isDisposing)
            {
                // As of today the logger is from Serilog which requires
                // superfluos disposing on object's dispose
                //
                if (this.Log is IDisposable disposableLog)
                    disposableLog.Dispose();
            }
            // Set on both paths, so a finalizer run after a partial cleanup does nothing more.
            _isDisposed = true;
        }
    }

    /// <summary>
    /// A null or empty value fails with MissingRequiredParameter, and the parameter name is logged.
    /// A string of only spaces counts as present.
    /// </summary>
    protected bool ValidateRequiredParameter(string value, string paramName, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (string.IsNullOrEmpty(value)) {
            exitCode = WellKnownExitCodes.MissingRequiredParameter;
            Log.LogError(EventId, "Missing required parameter '{param}' [code={exitCode}]", paramName, exitCode);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A null or empty name throws instead of returning false. EnsureNotOverwrite therefore calls
    /// ValidateRequiredParameter first, so an empty name never reaches this method.
    /// </summary>
    protected bool VerifyNotOverwriteFile(string fileName, string parameter, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentNullException(fileName);
        }

        if (File.Exists(fileName))
        {
            exitCode = WellKnownExitCodes.FileOverwriteError;
            Log.LogError(EventId, "Target file has been already existed (overwrite error) for parameter '{param}' [code={exitCode}, file={file}]", parameter, exitCode, fileName);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Fails only when both values are null or empty. One value alone is enough, and both together
    /// are accepted too.
    /// </summary>
    protected bool ValidateAtLeastOneIsRequired(string value1, string value2, string nameOfValue1, string nameOfValue2, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (string.IsNullOrEmpty(value1) && string.IsNullOrEmpty(value2))
        {
            exitCode = WellKnownExitCodes.MissingRequiredParameter;
            Log.LogError(EventId, "At least one of the arguments is required '{param1}', '{param2}' [code={exitCode}]", nameOfValue1, nameOfValue2, exitCode);
            return false;
        }
        return true;
    }

    /// <summary>
    /// File.Exists returns false for a null or empty path, so a missing name is also reported here
    /// as FileNotFoundOrMismatch.
    /// </summary>
    protected bool VerifyFileExistance(string file, string paramName, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (!File.Exists(file))
        {
            exitCode = WellKnownExitCodes.FileNotFoundOrMismatch;
            Log.LogError(EventId, "Requested file not found [file='{file}', param='{param}']", file, paramName);
            return false;
        }
        return true;
    }

    /// <summary>
    /// NotBefore defaults to today's local date at midnight and Days defaults to 90, so with no
    /// arguments the period runs from today 00:00 to 00:00 ninety days later. A NotAfter value
    /// replaces the Days result. A NotBefore parse error, a Days error with no NotAfter, or a
    /// NotAfter error when Days also failed, returns false.
    /// </summary>
    protected bool TryParseCertificateSettings(CertificateSettings settings, out int exitCode) {
        // isPeriodRequired records that Days produced an expiration (its default counts), so a
        // later NotAfter parse error can still fall back to that value.
        exitCode = WellKnownExitCodes.Success;
        bool isPeriodRequired = false;
        DateTime parsedDate;


        // Parsing of command line arguments:
        //
        Log.LogDebug(EventId, "Parsing not before [arg='{notBefore}']", settings.NotBefore);
        // An empty NotBefore takes DateTime.Now.Date, the local date at midnight.
        // DateTime.TryParse uses the current culture, so which date texts are accepted depends on
        // the machine's locale.
        if (!ParseAndValidate(settings.NotBefore, "NotBefore", DateTime.Now.Date, out parsedDate, out exitCode))
            return false;
        settings.StartDate = parsedDate;


        Log.LogDebug(EventId, "Parsing days [arg='{days}']", settings.Days);
        // For example, with the start at today 00:00 and Days "30", Expiration becomes 00:00
        // thirty days later. Negative numbers parse as well and give an expiration before the
        // start.
        if (ParseAndValidate(settings.Days, "Days", 90, out int days, out exitCode)) {

            settings.Expiration = settings.StartDate.AddDays(days);
            isPeriodRequired = true;
        }
        else if (string.IsNullOrEmpty(settings.NotAfter)) {
            // Days failed and NotAfter is empty, so nothing can supply an expiration. The exit
            // code is the InputParametersMismatch set by the Days parse.
            return false;
        }
        Log.LogDebug(EventId, "Parsing not after [arg='{notAfter}']", settings.NotAfter);
        // The default here is the Expiration just computed from Days, so an empty NotAfter keeps
        // the Days result. A given NotAfter replaces it.
        if (ParseAndValidate(settings.NotAfter, "NotAfter", settings.Expiration, out parsedDate, out exitCode)) {
            settings.Expiration = parsedDate;
        }
        else if (!isPeriodRequired) {
            // Reached only when Days failed and a non-empty NotAfter also failed to parse.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Dispatches on typeof(T) at runtime. The casts through object are needed because a generic T
    /// cannot be cast straight to DateTime or int. Any other T throws NotSupportedException.
    /// </summary>
    protected bool ParseAndValidate<T>(string valueStr, string paramName, T defaultValue, out T parsedValue, out int exitCode) {

        if (typeof(T) == typeof(DateTime))
        {
            var defaultValueConverted = (DateTime)(object)defaultValue;
            bool processed = ParseAndValidateDateTime(valueStr, paramName, defaultValueConverted, out DateTime parsedDateTime, out exitCode);
            parsedValue = (T)(object)parsedDateTime;
            return processed;
        }
        else if (typeof(T) == typeof(int))
        {
            var defaultValueConverted = (int)(object)defaultValue;
            bool processed = ParseAndValidateInt(valueStr, paramName, defaultValueConverted, out int parsedInt, out exitCode);
            parsedValue = (T)(object)parsedInt;
            return processed;
        }
        throw new NotSupportedException(typeof(T).Name);
    }

    /// <summary>
    /// Empty input is not an error: it returns true with the caller's default. Only text that fails
    /// to parse gives InputParametersMismatch.
    /// </summary>
    private bool ParseAndValidateDateTime(string valueStr, string paramName, DateTime defaultValue, out DateTime parsedValue, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (string.IsNullOrEmpty(valueStr))
        {
            parsedValue = defaultValue;
            return true;
        }
        if (DateTime.TryParse(valueStr, out parsedValue))
            return true;
        else
            Log.LogError(EventId, "Parse error for option [option='{paramName}', text='{arg}']", paramName, valueStr);
        exitCode = WellKnownExitCodes.InputParametersMismatch;
        return false;
    }


    /// <summary>
    /// Same contract as the DateTime variant. An empty value yields the default, and unparsable
    /// text logs the option and returns InputParametersMismatch.
    /// </summary>
    private bool ParseAndValidateInt(string valueStr, string paramName, int defaultValue, out int parsedValue, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (string.IsNullOrEmpty(valueStr))
        {
            parsedValue = defaultValue;
            return true;
        }
        if (int.TryParse(valueStr, out parsedValue))
            return true;
        else
            Log.LogError(EventId, "Parse error for option [option='{paramName}, text='{arg}']", paramName, valueStr);

        exitCode = WellKnownExitCodes.InputParametersMismatch;
        return false;
    }

    /// <summary>
    /// Makes the package hold the certificate and key forms that Expectation asks for, converting
    /// between the BouncyCastle and Windows forms when only the other one is loaded. Each half runs
    /// only when its HasMainFile or HasPrivateKeyFile flag is set.
    /// </summary>
    public bool EnsureExpectedFormat(CertificatePairPackage package, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        string file = package.MainFileName;
        // file and paramName start on the main file and are switched to the private key before the
        // second half. This way the catch below reports whichever target was being handled when a
        // conversion threw.
        string paramName = package.MainFileCmdParameterName;
        try
        {
            // following expectation verification/convert/adjust MainFile
            //
            if (package.HasMainFile)
            {
                switch (package.Expectation.ExpectedMainFileFormat)
                {
                    case FileFormat.CSR:
                        // A CSR cannot be produced from a certificate, so a missing CSR is a
                        // format error (InvalidCertificateKind) rather than a conversion.
                        if (package.CSR is null)
                        {
                            exitCode = ErrorUnappreciatedFormat(file, paramName);
                            return false;
                        }
                        break;

                    case FileFormat.BCertificate:
                        if (package.BCertificate is null && package.WinCertificate is not null)
                        {
                            // The whole Windows chain is converted, keeping its order, and stored
                            // as the BouncyCastle chain.
                            var chain = package.WinChain.Select(x=> x.Convert()).ToList().ToBChain();
                            package.SetBChain(chain);
                        }
                        break;

                    case FileFormat.WinCertificate:
                        if (package.WinCertificate is null && package.BCertificate is not null)
                        {
                            // Only the first chain element, index 0, gets the BouncyCastle private
                            // key. Every element gets its subject DN as its name and the package
                            // password.
                            var winChain = package.BChain.Select((x, i) => x.Convert(i == 0 ? package.BPrivateKey : null, x.SubjectDN.ToString(), package.Password)).ToList();
                            package.SetWinChain(winChain);
                        }
                        break;
                    default:
                        // This throw is caught by the handler at the end of the method, so an
                        // unknown format is reported as CertificateConvertingError and never
                        // escapes the method.
                        throw new InvalidEnumArgumentException($"package.ExpectedMainFileFormat: {package.Expectation.ExpectedMainFileFormat}");
                }
            }

            // following expectation verification/convert/adjust PrivateKey
            //
            file = package.PrivateKeyFileName;
            paramName = package.PrivateKeyCmdParameterName;
            if (package.HasPrivateKeyFile)
            {
                switch (package.Expectation.ExpectedPrivateKeyFileFormat)
                {
                    case FileFormat.WinPrivateKey:
                        // Nothing to do when a Windows key already exists, or when there is no
                        // BouncyCastle key to convert. Neither case is an error.
                        if (package.WinPrivateKey is not null || package.BPrivateKey is null)
                        {
                            break;
                        }
                        package.WinPrivateKey = package.BPrivateKey.Convert("privatekey", package.Password);
                        break;
                    case FileFormat.BPrivateKey:
                        // The only source for a BouncyCastle key here is a loaded Windows
                        // certificate. Without one the key simply stays null.
                        if (package.BPrivateKey is not null || package.WinCertificate is null)
                        {
                            break;
                        }
                        // A Windows certificate without an extractable private key fails the
                        // expectation with CertificateConvertingError.
                        if (!package.WinCertificate.TryGetPrivateKey(out AsymmetricCipherKeyPair pair))
                        {
                            exitCode = ErrorConvert(file, paramName);
                            return false;
                        }
                        package.BPrivateKey = pair;
                        break;
                    default:
                        throw new InvalidEnumArgumentException($"package.ExpectedPrivateKeyFileFormat: {package.Expectation.ExpectedPrivateKeyFileFormat}");
                }
            }

        }
        catch (Exception)
        {
            
            // Any exception from the conversion extension methods ends up here, including the enum
            // throws above.
            exitCode = ErrorConvert(file, paramName);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Central entry point for the commands. It returns at the first failing step, and exitCode
    /// carries that step's code.
    /// </summary>
    public bool EnsureGoodData(CertificatePairPackage package, CertificateSettings settings, out int exitCode)
    {
        // some commands can just provide already loaded data in package like modify, which 
        // has to open SAN certificate before reading the parameters
        //
        if (package.IsLoaded)
        {
            // A package that LoadPackage already filled skips everything else, including output
            // checks and verification.
            exitCode = WellKnownExitCodes.Success;
            return true;
        }

        // opening input files
        //
        if (package.IsInput() && !LoadPackage(package, out exitCode))
        {
            return false;
        }

        if (package.IsOutput())
        {
            // verification of command line arguments collected should happen 
            // before any verification and loading of input files 
            // => at the beginning of the method/job run

            if (!EnsureNotOverwrite(package, out exitCode))
            {
                // The overwrite check comes first, so an existing target stops the command before
                // a password file is read.
                return false;
            }
            if (!LoadPassword(package, out exitCode))
            {
                return false;
            }
            if (!EnsurePasswordAlgorithm(package, out exitCode))
            {
                return false;
            }
            if (!EnsureTargetCertificateType(package, out exitCode))
            {
                return false;
            }
            if (!EnsureExpectedOutput(package, out exitCode))
            {
                return false;
            }
        }

        // data verification process different types of certificates and 
        // conversion prepared to process or save consistently
        //
        if (settings is not null && !VerifyPackage(package, settings, out exitCode)) {
            return false;
        }

        // adjeusting and/or converting data to match destination expectation
        // if no certificate has been recognized to be in a defined format.
        // it tries to guess and convert to the expected type in case convert
        // is possible
        //
        if (!EnsureExpectedFormat(package, out exitCode)) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For output packages, the Has flags mean "a target file was named", so EnsureExpectedFormat
    /// only prepares the forms that will be written. It always succeeds.
    /// </summary>
    public bool EnsureExpectedOutput(CertificatePairPackage package, out int exitCode) { 
        exitCode = WellKnownExitCodes.Success;
        if (package.IsOutput()) {
            package.HasMainFile = !string.IsNullOrEmpty(package.MainFileName);
            package.HasPrivateKeyFile = !string.IsNullOrEmpty(package.PrivateKeyFileName);
        }
        return true;
    }

    public bool EnsureTargetCertificateType(CertificatePairPackage package, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (!string.IsNullOrEmpty(package.Expectation.ExpectedOutputTypeStr)) {
            package.Expectation.ExpectedOutputTypeStr = new CultureInfo("en-Us").TextInfo.ToTitleCase(package.Expectation.ExpectedOutputTypeStr.ToLowerInvariant()).Trim('.');
            // Enum.TryParse also accepts numeric text, which maps to the enum value with that
            // number.
            if (Enum.TryParse(package.Expectation.ExpectedOutputTypeStr, out FileCertificateType fileType))
                package.Expectation.ExpectedOutputType = fileType;
            else
            {
                package.Expectation.ExpectedOutputType = FileCertificateType.Pem;
                // An unrecognized type is logged as an error but does not fail the command. The
                // output falls back to Pem and the method still returns true.
                Log.LogError(EventId, "Unregognized target certificate format [name={format}, paramName={param}, usedInstead={format}]", package.Expectation.ExpectedOutputTypeStr, package.Expectation.ExpectedOutputTypeParamName, package.Expectation.ExpectedOutputType);
            }
        }
        else
        {
            // choose the most common format for sign requests based on a file extension
            //
            if (string.IsNullOrEmpty(package.MainFileName))
            {
                // output determined by expectation
                //
                package.Expectation.ExpectedOutputType = FileCertificateType.Pem;
            }
            else
            {
                // With no explicit type, the output type follows the main file's lowercased
                // extension, matched against dotted names such as .pfx.
                string extension = package.MainFileName.GetExtension().ToLowerInvariant();
                switch (extension)
                {
                    // cert2 extensions
                    case ".p12":
                    case ".pfx":
                        package.Expectation.ExpectedOutputType = FileCertificateType.Pfx;
                        break;

                    // cert extensions
                    case ".cer":
                    case ".crt":
                    case ".pem":
                        package.Expectation.ExpectedOutputType = FileCertificateType.Pem;
                        break;

                    default:
                        package.Expectation.ExpectedOutputType = FileCertificateType.Pem;
                        // Any other extension is written as Pem, with a warning instead of an
                        // error.
                        Log.LogWarning(EventId, "Unrecognized target certificate format [requested='{ext}', usedInstead={format}]", extension, package.Expectation.ExpectedOutputType.Value);
                        break;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The password file and the algorithm must be given together or not at all. The missing one is
    /// reported as MissingRequiredParameter under its own parameter name.
    /// </summary>
    public bool EnsurePasswordAlgorithm(CertificatePairPackage package, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        if (package.Expectation.IsInput)
        {
            throw new InvalidOperationException("Do not call the method on an input package");
        }
        if (!string.IsNullOrEmpty(package.PasswordFileName) && 
            !ValidateRequiredParameter(package.Algorithm, package.AlgorithmCmdParameterName, out exitCode))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(package.Algorithm) &&
            !ValidateRequiredParameter(package.PasswordFileName, package.PasswordParameterName, out exitCode))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only targets the expectation marks as required are checked. A required target needs a file
    /// name. Unless AllowOverwrite is set, that file must not exist yet. exitCode is assigned on
    /// every path before returning.
    /// </summary>
    public bool EnsureNotOverwrite(CertificatePairPackage package, out int exitCode) {

        if (package.Expectation.IsInput)
        {
            throw new InvalidOperationException("Do not call the method on an input package");
        }

        string file = package.MainFileName;
        string parameter = package.MainFileCmdParameterName;

        if (package.Expectation.IsMainFileRequired)
        {
            if (!ValidateRequiredParameter(file, parameter, out exitCode))
            {
                return false;
            }
            // private key could be combined in a main file, in this case reject overwrite
            // if one of the target files already exists
            //
            if (!package.Expectation.AllowOverwrite && 
                !VerifyNotOverwriteFile(file, parameter, out exitCode))
            {
                return false;
            }
        }

        file = package.PrivateKeyFileName;
        parameter = package.PrivateKeyCmdParameterName;
        if (package.Expectation.IsPrivateKeyRequired)
        {
            if (!ValidateRequiredParameter(file, parameter, out exitCode))
            {
                return false;
            }

            if (!package.Expectation.AllowOverwrite &&
                !VerifyNotOverwriteFile(file, parameter, out exitCode))
            {
                return false;
            }
        }
        exitCode = WellKnownExitCodes.Success;
        return true;
    }


    /// <summary>
    /// Passes when the package holds no BouncyCastle certificate. Otherwise IsValidInRange decides,
    /// and both the certificate's period and the requested period are logged on failure.
    /// </summary>
    public bool EnsureValidInRange(CertificatePairPackage package, DateTime from, DateTime to, out int exitCode) {
        bool verifyCert = package.BCertificate != null;
        exitCode = WellKnownExitCodes.Success;
        
        string file = package.MainFileName;
        string parameter = package.MainFileCmdParameterName;

        if (verifyCert && !package.BCertificate.IsValidInRange(from, to))
        {
            Log.LogError(EventId, "Certificate is not valid in a specified range [file='{file}', parameter={param}, crt.Range={range}, required.Range={range}]", file, parameter, new { package.BCertificate.NotBefore, package.BCertificate.NotAfter }, new { from, to });
            exitCode = WellKnownExitCodes.CertificateVerificationError;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Equal from and to values pass. Only a start later than the end gives
    /// InputParametersMismatch.
    /// </summary>
    public bool EnsurePeriodIsValid(DateTime from, DateTime to, out int exitCode) {
        if (from > to)
        {
            Log.LogError(EventId, "Validation exception: notAfter < notBefore [notBefore={notBefore}, notAfter={notAfter}]", from, to);
            exitCode = WellKnownExitCodes.InputParametersMismatch;
            return false;
        }
        exitCode = WellKnownExitCodes.Success;
        return true;
    }

    /// <summary>
    /// Uses BouncyCastle's IsValidNow against the current time. An expired or not yet valid
    /// certificate gives InputParametersMismatch.
    /// </summary>
    public bool EnsureIsValidNow(Org.BouncyCastle.X509.X509Certificate bCertificate, out int exitCode) {
        if (!bCertificate.IsValidNow)
        {
            exitCode = WellKnownExitCodes.InputParametersMismatch;
            return false;
        }
        exitCode = WellKnownExitCodes.Success;
        return true;
    }



    /// <summary>
    /// Returns true when reading of a password succeeded
    /// </summary>
    /// <param name="package"></param>
    /// <param name="exitCode"></param>
    /// <returns></returns>
    public bool LoadPassword(CertificatePairPackage package, out int exitCode) {
        // LoadPackage and EnsureGoodData call this before files are opened or written, because
        // package.Password is used to decrypt inputs and encrypt outputs.
        string file = package.PasswordFileName;
        string paramName = package.PasswordParameterName;
        try
        {
            Log.LogDebug(EventId, "Reading pasword [file='{file}', paramName={param}]", file, paramName);
            // When no password file is named, the existence check is skipped but ReadPassword is
            // still called. A named file that is missing fails with FileNotFoundOrMismatch.
            if (!string.IsNullOrEmpty(file) &&
                !VerifyFileExistance(file, paramName, out exitCode))
            {
                return false;
            }
            package.ReadPassword();
        }
        catch (Exception ex)
        {
            // Any exception while reading is logged with its details and reported as
            // FileNotFoundOrMismatch.
            exitCode = ErrorLoadingFailed(file, paramName, ex);
            return false;
        }

        exitCode = WellKnownExitCodes.Success;
        return true;
    }

    /// <summary>
    /// Extracts all required information from the a certificate file.
    /// </summary>
    /// <param name="package"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public bool LoadPackage(CertificatePairPackage package, out int exitCode) {

        if (!package.Expectation.IsInput)
        {
            throw new InvalidOperationException("Do not call the method on an output package");
        }

        // The password is read first because both ProcessMainFile and ProcessPrivateKey pass
        // package.Password to the file readers.
        if (!LoadPassword(package, out exitCode))
        {
            return false;
        }

        // The main file is processed before the private key file, so a key found inside the main
        // file can satisfy IsPrivateKeyRequired.
        if (!ProcessMainFile(package, ref exitCode))
        {
            return false;
        }
        
		if (!ProcessPrivateKey(package, ref exitCode))
        {
			return false;
		}
        package.IsLoaded = true;
		exitCode = WellKnownExitCodes.Success;
        return true;
    }

    /// <summary>
    /// A key file is read when its name was given, or when a key is required and HasPrivateKey
    /// reports none after the main file. Example: a PFX main file that carries a key and no key
    /// file name means nothing is read here. If a key is required, no name was given and none came
    /// from the main file, the result is MissingRequiredParameter.
    /// </summary>
    private bool ProcessPrivateKey(CertificatePairPackage package, ref int exitCode) {

        string file = package.PrivateKeyFileName;
        string paramName = package.PrivateKeyCmdParameterName;
        bool verifyFileExistence = false;
        bool isFileSpecified = !string.IsNullOrEmpty(file);

        try
        {
            if (isFileSpecified ||
                (package.Expectation.IsPrivateKeyRequired && !package.HasPrivateKey())
                )
            {
                if (!ValidateRequiredParameter(file, paramName, out exitCode))
                {
                    return false;
                }

                // verifyFileExistence stays false unless this check ran and passed, so the read
                // below happens only for an existing, named file.
                verifyFileExistence = VerifyFileExistance(file, paramName, out exitCode);
                if (!verifyFileExistence)
                {
                    return false;
                }
            }

            if (verifyFileExistence)
            {
                Log.LogDebug(EventId, "Reading file [file='{file}', paramName={param}]", file, paramName);
                if (!file.TryGetKeyPair(package.Password, out AsymmetricCipherKeyPair keyPair))
                {
                    exitCode = ErrorLoadingFailed(file, paramName);
                    return false;
                }
                package.BPrivateKey = keyPair;
                package.HasPrivateKeyFile = keyPair != null;
            }
        }
        catch (Exception ex)
        {
            exitCode = ErrorLoadingFailed(file, paramName, ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The main file is read only when the expectation requires it. In that case it must be named
    /// and must exist, or the method fails before reading.
    /// </summary>
    private bool ProcessMainFile(CertificatePairPackage package, ref int exitCode)
    {
        string file = package.MainFileName;
        string paramName = package.MainFileCmdParameterName;
        bool verifyFileExistence = false;

        try
        {
            // by expectation the main file has to be available
            //
            if (package.Expectation.IsMainFileRequired)
            {
                if (!ValidateRequiredParameter(file, paramName, out exitCode))
                {
                    return false;
                }
                
                verifyFileExistence = VerifyFileExistance(file, paramName, out exitCode);
                if (!verifyFileExistence)
                {
                    return false;
                }
            }

            if (verifyFileExistence)
            {
                // open the main file and recognize its format
                //
                Log.LogDebug(EventId, "Reading file [file='{file}', paramName={param}]", file, paramName);
                // TryGetAnyCert works out the file's content and returns whatever it finds: a
                // certificate chain, a CSR and/or a key pair. A false result is logged as
                // FileNotFoundOrMismatch.
                if (!file.TryGetAnyCert(package.Password, out BChainCollection chain, out Pkcs10CertificationRequest csr, out AsymmetricCipherKeyPair privateKey))
                {
                    exitCode = ErrorLoadingFailed(file, paramName);
                    return false;
                }

                package.SetBChain(chain);
                package.CSR = csr;
                package.BPrivateKey = privateKey;
                package.HasMainFile = package.WinCertificate is not null || package.BCertificate is not null || package.CSR != null;
            }
        }
        catch (Exception ex)
        {
            exitCode = ErrorLoadingFailed(file, paramName, ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The error helpers below log one message and return the exit code that matches it. Callers
    /// assign the result to exitCode and return false.
    /// </summary>
    protected int ErrorLoadingFailed(string file, string paramName, Exception ex = null) {
        
        Log.LogError(EventId, ex, "Opening file failed [file='{file}', parameter={param}]", file, paramName);
        return WellKnownExitCodes.FileNotFoundOrMismatch;
    }

    protected int ErrorVerification(string file, string paramName, string mesage, Exception ex = null) {
        Log.LogError(EventId, ex, "Verification of the object failed on {message} [file='{file}', parameter={param}]", mesage, file, paramName);
        return WellKnownExitCodes.CertificateVerificationError;
    }


    protected int ErrorUnappreciatedFormat(string file, string paramName) {
        Log.LogError(EventId, "The format of the source has not been in expected format [file='{file}', parameter={param}]", file, paramName);
        return WellKnownExitCodes.InvalidCertificateKind;
    }
    protected int ErrorConvert(string file, string paramName) {
        Log.LogError(EventId, "The convert the certificate failed [file='{file}', parameter={param}]", file, paramName);
        return WellKnownExitCodes.CertificateConvertingError;
    }

    protected int ErrorNotCACertificate(string file, string paramName) {
        Log.LogError(EventId, "The certificate has to be CA certificate [file='{file}', parameter={param}]", file, paramName);
        return WellKnownExitCodes.NoTrustedOrInvalidCACertificate;
    }

    protected int ErrorGenerateCertificate(Exception ex) {
        Log.LogError(EventId, ex, "Generation certificate by CSR failed");
        return WellKnownExitCodes.CertificateGenerationFailed;
    }

    /// <summary>
    /// Runs the checks in a fixed order and stops at the first failure. They are: CSR signature,
    /// Windows certificate signature, Windows CA flag, BouncyCastle validity range, BouncyCastle CA
    /// flag, key and certificate match, then chain verification. SkipVerification turns off only
    /// the signature and range checks. The CA, key match and chain checks always run when their
    /// data is present.
    /// </summary>
    public bool VerifyPackage(CertificatePairPackage package, CertificateSettings certificateSettings, out int exitCode) {
        exitCode = WellKnownExitCodes.Success;
        
        string paramName = package.MainFileCmdParameterName;
        string file = package.MainFileName;

        try
        {
            if (package.CSR is not null && !package.CSR.Verify())
            {
                exitCode = ErrorVerification(file, paramName, "CSR verify");
                return false;
            }

            bool hasCertificate = package.WinCertificate != null;
            if (hasCertificate && !package.Expectation.SkipVerification && 
                !package.WinCertificate.Verify()) {
                exitCode = ErrorVerification(file, paramName, "certificate verify");
                return false;
            }

            if (hasCertificate && package.Expectation.IsCARequired && !package.WinCertificate.IsCa())
            {
                exitCode = ErrorNotCACertificate(file, paramName);
                return false;
            }

            hasCertificate = package.BCertificate != null;
            // The range comes from certificateSettings, so settings must be non-null whenever a
            // BouncyCastle certificate is present and verification is not skipped.
            if (hasCertificate && !package.Expectation.SkipVerification && !package.BCertificate.IsValidInRange(certificateSettings.StartDate, certificateSettings.Expiration))
            {
                exitCode = ErrorVerification(file, paramName, "range of validity");
                return false;
            }

            if (hasCertificate && package.Expectation.IsCARequired && !package.BCertificate.IsCA())
            {
                exitCode = ErrorNotCACertificate(file, paramName);
                return false;
            }

            hasCertificate = package.BCertificate != null;
            bool hasKey = package.BPrivateKey != null;
            // Checked only when a certificate and a key are both loaded. A key with no
            // certificate, such as one that goes with a CSR, passes.
            if (hasCertificate && hasKey && !package.BPrivateKey.VerifyKeyMatchCertificate(package.BCertificate))
            {
                exitCode = ErrorVerification(file, paramName, "key doesn't match certificate");
                return false;
            }

            // The whole BouncyCastle chain is verified whenever a certificate exists, even when
            // SkipVerification is set.
            if (hasCertificate && !package.BChain.ToList().TryVerifyChain())
            {
                exitCode = ErrorVerification(file, paramName, "certificate chain mismatch");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the verifiers is logged with its details and reported as
            // CertificateVerificationError.
            exitCode = ErrorVerification(file, paramName, "unexpected error", ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the certificate to the main file and the key to the key file, skipping each target
    /// whose name is empty. With no names at all, nothing is written and the method still succeeds.
    /// </summary>
    public bool SaveByExtension(CertificatePairPackage package, Org.BouncyCastle.X509.X509Certificate bCert, ICollection<Org.BouncyCastle.X509.X509Certificate> bChain, AsymmetricKeyParameter privateKey, out int exitCode) {

        if (!package.IsOutput())
        {
            throw new ArgumentException("argument should be output parameter package");
        }

        // by default save certificate file to a file from mainFileName parameter
        //
        bool toSaveMainFile = !string.IsNullOrEmpty(package.MainFileName);

        // save privatekey optionally. In case the privateKey was generate
        // from CSR and given with mainFile name or 'out' previously
        //
        bool toSavePrivateKey = !string.IsNullOrEmpty(package.PrivateKeyFileName);

        // not to save private key twice
        AsymmetricKeyParameter keyToSave = toSavePrivateKey ? null : privateKey;
        // Holds the file currently being written, so the catch block logs the right target. It is
        // still null if a failure happens before any write begins.
        string work = null;
        string workParm = null;

        try
        {
            
            if (toSaveMainFile)
            {
                work = package.MainFileName;
                workParm = package.MainFileCmdParameterName;
                Log.LogDebug(EventId, "Saving certificate [file='{file}', parameter={param}]", work, workParm);
                // keyToSave is null when a separate key file is named. For example, out=cert.pfx
                // with no key file passes the key along with the certificate, while cert.pem plus
                // key.pem writes the certificate without the key and the key on its own.
                bCert.SaveByExtension(work, package.GetOutputFileExtension(), bChain, package.Password, package.Algorithm, keyToSave);

                // Each write is confirmed by checking that the file now exists before moving on to
                // the next target.
                if (!VerifyStoringFileExistence(work, workParm, out exitCode))
                {
                    return false;
                }
            }

            if (toSavePrivateKey)
            {
                work = package.PrivateKeyFileName;
                workParm = package.PrivateKeyCmdParameterName;
                Log.LogDebug(EventId, "Saving private key [file='{file}', parameter={param}]", work, workParm);
                if (privateKey != null)
                {
                    // The key is written as PEM, using the package password and algorithm.
                    privateKey.SaveKeyPEM(work, package.Password, package.Algorithm);

                    if (!VerifyStoringFileExistence(work, workParm, out exitCode))
                    {
                        return false;
                    }
                }
                else
                {
                    // A named key file with no key to write only logs a warning. The method still
                    // returns Success.
                    Log.LogWarning(EventId, "Saving the private key failed. The output private key paramter has been specified but there is no private key provided [file='{file}', parameter={param}]", work, workParm);
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogError(EventId, ex, "Saving to the file failed [file='{file}', parameter={param}]", work, workParm);
            // Any exception during either write gives FileOperationError. A main file that was
            // already written stays on disk.
            exitCode = WellKnownExitCodes.FileOperationError;
            return false;
        }

        exitCode = WellKnownExitCodes.Success;
        return true;
    }

    /// <summary>
    /// Checks only that the file exists after the write, not what it contains. A missing file gives
    /// FileNotFoundOrMismatch.
    /// </summary>
    private bool VerifyStoringFileExistence(string file, string paramName, out int exitCode) {
        if (!File.Exists(file))
        {
            Log.LogError(EventId, "Storing file failed - verification file not found [file='{file}', parameter={param}]", file, paramName);
            exitCode = WellKnownExitCodes.FileNotFoundOrMismatch;
            return false;
        }

        Log.LogInformation(EventId, "File stored successfuly [file='{file}']", file);
        exitCode = WellKnownExitCodes.Success;
        return true;
    }

    public void DisplayBouncyCertificateInfo(Org.BouncyCastle.X509.X509Certificate bCert)
        => Log.LogInformation(EventId, "{pem}", bCert);

    public void DisplayBouncyKeyInfo(AsymmetricCipherKeyPair keyPair)
        => Log.LogInformation(EventId, "{keyPair}", keyPair.ToString());


    public void DisplayCertificateSignRequestInfo(CertificationRequestInfo c)
    {
        // The object identifier is logged next to the name on the line below, so the entry still
        // shows which algorithm was used when the lookup finds no name.
        SignatureAlgorithmUtilities.TryGetAlgoritmName(c.SubjectPublicKeyInfo.AlgorithmID.Algorithm.Id, out string algorithmName);
        Log.LogInformation(EventId, "Pkcs Certificate Request");
        Log.LogInformation(EventId, "Subject: {subject}", c.Subject);
        Log.LogInformation(EventId, "Version: {version}", c.Version);
        Log.LogInformation(EventId, "Public key algorithm: {algorithm} [{oid}]", algorithmName, c.SubjectPublicKeyInfo.AlgorithmID.Algorithm);
        Log.LogInformation(EventId, "Public key data: {data}", c.SubjectPublicKeyInfo.PublicKeyData);
        if (c.Attributes != null)
        {
            // Each CSR attribute is logged as its own entry, using its text form as the message.
            foreach (var item in c.Attributes)
                Log.LogInformation(EventId, item.ToString());
        }
    }

    public void DisplayOurOwnKeyInfo(AsymmetricCipherKeyPair keyPair)
    {
        // The modulus and exponent are shown only for RSA keys. For other key types the
        // null-conditional access logs null, and the last line still prints the public key's text.
        RsaKeyParameters rsaPublicKey = keyPair.Public as RsaKeyParameters;
        Log.LogInformation(EventId, "Key");
        Log.LogInformation(EventId, "Public key-Modulus: {modulus}", rsaPublicKey?.Modulus);
        Log.LogInformation(EventId, "Public key-Exponent: {exponent}", rsaPublicKey?.Exponent.IntValue);
        Log.LogInformation(EventId, "Public key: {publicKey}", keyPair.Public.ToString());
    }


    public void DisplayOurOwnCertificateInfoLog(X509Certificate2 c)
    {
        Log.LogInformation(EventId, "X509 Certificate");
        Log.LogInformation(EventId, "Friendly Name: {friendly}", c.FriendlyName);
        Log.LogInformation(EventId, "Subject: {subject}", c.Subject);
        Log.LogInformation(EventId, "Issuer: {issuer}", c.Issuer);
        Log.LogInformation(EventId, "Version: {version}", c.Version);
        Log.LogInformation(EventId, "Valid Date: {notbefore}", c.NotBefore);
        Log.LogInformation(EventId, "Expiry Date: {notafter}", c.NotAfter);
        Log.LogInformation(EventId, "Thumbprint: {thumprint}", c.Thumbprint);
        Log.LogInformation(EventId, "Serial Number: {sernum}", c.SerialNumber);

        // Only key usage extensions are logged. Other extensions in the certificate are not shown.
        DisplayKeyUsages(c.Extensions.OfType<X509KeyUsageExtension>());

        // Display the Private Key
        // Exceptions raised here if the private key is non-existent or password protected.
        if (c.HasPrivateKey)
        {
            // Reading the private key can throw, for example for keys that are protected or
            // unavailable. The failure is logged as information and does not stop the listing.
            try
            {
                System.Security.Cryptography.AsymmetricAlgorithm alg = c.GetPrivateKey();
                Log.LogInformation(EventId, "Private Key Format [size]: {signaturealg} [{size}]", alg.SignatureAlgorithm, alg.KeySize);
            }
            catch
            {
                Log.LogInformation(EventId, "Private key information could not be written out for this certificate");
            }
        }
        else
        {
            Log.LogInformation(EventId, "Private Key: empty");
        }

        // Display the Public Key if provided
        Log.LogInformation(EventId, "Public Key Format: {name} [{oid}]", c.PublicKey.Oid.FriendlyName, c.PublicKey.Oid.Value);
        // Format(true) renders the encoded public key bytes in multi-line form.
        Log.LogInformation(EventId, "Public Key: {keybytes}", c.PublicKey.EncodedKeyValue.Format(true));
        Log.LogInformation(EventId, "Signature alg: {signaturealg}", c.SignatureAlgorithm.FriendlyName);
        Log.LogInformation(EventId, "Raw Data Lenght: {rawdatalenght}", c.RawData.Length);
    }

    public void DisplayKeyUsage(X509KeyUsageExtension e)
    {
        // Crtical flag
        // Extension OID
        string flags = string.Join(" | ", e.KeyUsages.ToStringList());
        Log.LogInformation(EventId, "Key usages: {usages} // critical:{critical} // Oid: {oid} [{oidvalue}]", flags, e.Critical, e.Oid.FriendlyName, e.Oid.Value);
    }

    public void DisplayKeyUsages(IEnumerable<X509KeyUsageExtension> usages)
    {
        foreach (X509KeyUsageExtension item in usages)
        {
            DisplayKeyUsage(item);
        }
    }

    /// <summary>
    /// For JSON output, the method temporarily sets the expectation to a BouncyCastle key plus a
    /// Windows or BouncyCastle chain, depending on IsJsonWin. It runs EnsureExpectedFormat so both
    /// forms exist, builds the payload, and then restores the original expected formats. Unlike
    /// most methods here, it returns the exit code itself rather than a bool.
    /// </summary>
    public int UpdateContextInfo(CommandLineContext context, CertificatePairPackage package) {

        if (context.FormatManager.IsJson)
        {
            var orgExpectedPrKeyFormat = package.Expectation.ExpectedPrivateKeyFileFormat;
            var orgExpectedMainFile = package.Expectation.ExpectedMainFileFormat;


            package.Expectation.ExpectedPrivateKeyFileFormat = FileFormat.BPrivateKey;
            package.Expectation.ExpectedMainFileFormat = context.FormatManager.IsJsonWin ? FileFormat.WinCertificate : FileFormat.BCertificate;

            // A conversion failure returns its exit code right away and no payload is set.
            if (!EnsureExpectedFormat(package, out int exitCode))
            {
                return exitCode;
            }

            if (context.FormatManager.IsJsonWin)
                UpdateContextInfo(context, package.WinChain, package.BPrivateKey, package.CSR?.GetCertificationRequestInfo());
            else
                UpdateContextInfo(context, package.BChain, package.BPrivateKey, package.CSR?.GetCertificationRequestInfo());

            package.Expectation.ExpectedMainFileFormat = orgExpectedMainFile;
            package.Expectation.ExpectedPrivateKeyFileFormat = orgExpectedPrKeyFormat;
        }
        else
        {
            // Outside JSON mode no payload is built; only a completion message is logged.
            Log.LogInformation(EventId, "Job finished successfuly");
        }
        return WellKnownExitCodes.Success;
    }


    /// <summary>
    /// The two overloads differ only in the chain type. Each stores the result of CreatePayload in
    /// context.Payload, and only in JSON mode.
    /// </summary>
    private void UpdateContextInfo(CommandLineContext context, ICollection<Org.BouncyCastle.X509.X509Certificate> chain, AsymmetricCipherKeyPair keyPair, CertificationRequestInfo certificateSignRequest) {
        if (context.FormatManager.IsJson)
        {
            context.Payload = chain.CreatePayload(keyPair, certificateSignRequest);
        }
    }

    private void UpdateContextInfo(CommandLineContext context, ICollection<X509Certificate2> chain, AsymmetricCipherKeyPair keyPair, CertificationRequestInfo certificateSignRequest) {
        if (context.FormatManager.IsJson)
        {
            context.Payload = chain.CreatePayload(keyPair, certificateSignRequest);
        }
    }

}
