/*
 * Formatter for any output option other than JSON; it produces no text.
 */
namespace CertificatesTool.Output
{
    public class DummyOutputFormat: IOutputFormatter
    {
        public string Format(int exitCode, object data, CommandLineContext context)
        {
            return string.Empty;
        }
    }
}
