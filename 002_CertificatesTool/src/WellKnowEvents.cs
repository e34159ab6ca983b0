using Microsoft.Extensions.Logging;

namespace CertificatesTool
{
    /// <summary>
    /// Process exit codes; failures are negative so callers can test for any value below zero.
    /// </summary>
    public static class WellKnownExitCodes
    {
        public  const int Success = 0;
        public  const int UnhandledException = -1;
        public  const int FileNotFoundOrMismatch = -100;
        public  const int ParseError = -101;
        public  const int MissingRequiredParameter = -102;
        public  const int CertificateVerificationError = -103;
        public  const int InvalidCertificateKind = -104;
        public  const int InputParametersMismatch = -105;
        public  const int NoTrustedOrInvalidCACertificate = -106;
        public  const int CertificateGenerationFailed = -107;
        public  const int FileOperationError = -108;
        public  const int FileOverwriteError = -109;
        public  const int CertificateConvertingError = -110;


        /// <summary>
        /// Used as the error text when no exception was caught, so every failure code should have
        /// an entry here.
        /// </summary>
        public static string ToHumanReadable(int exitCode)
        {
            switch (exitCode)
            {
               
                case FileNotFoundOrMismatch:
                    return "File not found or mismatch";
                case ParseError:
                    return "Parse error";
                case MissingRequiredParameter:
                    return "Missing required parameter";
                case CertificateVerificationError:
                    return "Certificate verification violation";
                case InvalidCertificateKind:
                    return "Invalid Certificate type";
                case InputParametersMismatch:
                    return "Input parameters mismatch";
                case NoTrustedOrInvalidCACertificate:
                    return "No trusted or an invalid CA certificate";
                case UnhandledException:
                    return "Unhadled exception";
                case CertificateGenerationFailed:
                    return "Certificate generation failed";
                case FileOperationError:
                    return "File i/o failed";
                case FileOverwriteError:
                    return "File overwrite error";
                case CertificateConvertingError:
                    return "Certificate converting error";
                // Success and unknown codes map to empty text, which then appears as an empty
                // error field in the response.
                default:
                    return string.Empty;
            }
            
        }
    }


    /// <summary>
    /// Event ids tag log entries by operation so output can be filtered per command.
    /// </summary>
    public static class KnownEvents
    {
        /// <summary>
        /// Represents an event ID for unhandled exceptions within a command.
        /// </summary>
        /// <remarks>This is typically used to identify and log unexpected errors during command
        /// execution.</remarks>
        public static readonly EventId UnhaldedException = new EventId(100, nameof(UnhaldedException));

        /// <summary>
        /// Returns an event ID for CCU tool.
        /// </summary>
        /// <remarks>This is typically used to identify events comming from main program.</remarks>
        public static readonly EventId CertManager = new EventId(101, nameof(CertManager));

        /// <summary>
        /// Returns an event ID for self signing of a certificate.
        /// </summary>
        public static readonly EventId CreateSelfSigned = new EventId(1001, nameof(CreateSelfSigned));

        /// <summary>
        /// Returns an event ID for certificate signing request file creation
        /// </summary>
        public static readonly EventId CreateCSREventId = new EventId(1002, "CreateCSR");


        /// <summary>
        /// Returns an event ID from windows crt store interop command..
        /// </summary>
        public static readonly EventId WindowsCertificateStorageEventId = new EventId(1003, "WindowsCrtStorage");


        /// <summary>
        /// Returns an event ID from crt display info command..
        /// </summary>
        public static readonly EventId CertificateInfoEventId = new EventId(1004, "CrtInfo");

        /// <summary>
        /// Returns an event ID from crt convert command..
        /// </summary>
        public static readonly EventId CertificateConvertionEventId = new EventId(1005, "CrtConvert");

        /// <summary>
        /// Returns an event ID from windows crt store export ceritifcates command..
        /// </summary>
        public static readonly EventId WindowsCertificateStorage_Export = new EventId(1006, "WindowsCrtStorageExport");

        /// <summary>
        /// Returns an event ID from windows crt store list certificates command..
        /// </summary>
        public static readonly EventId WindowsCertificateStorage_List = new EventId(1007, "WindowsCrtStorageList");

        /// <summary>
        /// Returns an event ID from certificate verify signing or verify trust command command..
        /// </summary>
        public static readonly EventId CertificateVerifyTrust = new EventId(1008, "CrtVerifyTrust");

        /// <summary>
        /// Returns an event ID from certificate signing command.
        /// </summary>
        public static readonly EventId CertificateSigning = new EventId(1009, "CrtSign");

        /// <summary>
        /// Returns an event ID from operation to verify certificate key matches to a certificate. 
        /// </summary>
        public static readonly EventId CertificateKeyMatchCertificate = new EventId(1010, "CrtKeyMatch");
        /// <summary>
        /// Returns an event ID from certificate merge command.
        /// </summary>
        public static readonly EventId CertificateMerge = new EventId(1011, nameof(CertificateMerge));
    }
}
