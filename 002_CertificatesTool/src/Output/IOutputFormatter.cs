/*
 * Formats a command's exit code and result data into output text.
 */
namespace CertificatesTool.Output
{
    public interface IOutputFormatter
    {
        string Format(int exitCode, object data, CommandLineContext context);
    }
}
