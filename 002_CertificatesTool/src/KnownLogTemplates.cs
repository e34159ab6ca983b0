/*
 * Log output templates, one prefixing each message with an hours:minutes:seconds timestamp, one
 * without.
 */
namespace CertificatesTool
{
    public static class KnownLogTemplates
    {
        public const string Default = "[{Timestamp:HH:mm:ss}]{Message:lj}{NewLine}{Exception}";
        public const string NoStamp = "{Message:lj}{NewLine}{Exception}";
    }
}
