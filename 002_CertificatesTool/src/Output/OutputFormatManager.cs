/*
 * Chooses and holds the output formatter for a run. An output option string selects JSON or the
 * silent formatter and records flags saying which was chosen. Format then delegates to the
 * selected formatter.
 */
using System;

namespace CertificatesTool.Output
{
    public class OutputFormatManager: IOutputFormatter
    {

        public IOutputFormatter Formatter { get; set; }

        public bool IsJson { get; private set; }

        public bool IsJsonWin { get; private set; }


        public string Format(int exitCode, object data, CommandLineContext context)
        {
            var formatter = Formatter;
            // With no formatter configured the result is an empty string, which CertManager treats
            // as having no response to log.
            return formatter != null ? formatter.Format(exitCode, data, context) : string.Empty;
        }

        public IOutputFormatter ParseFormatter(string outputCommand)
        {
            // Matching is case-insensitive. Any other value falls back to the formatter that
            // produces empty output.
            switch (outputCommand.ToLowerInvariant())
            {
                case "jsonwin":
                    IsJsonWin = true;
                    IsJson = true;
                    return new JsonOutputFormatter();
                case "json":
                    IsJson = true;
                    return new JsonOutputFormatter();
            }

            return new DummyOutputFormat();
        }
        
        public IOutputFormatter ConfigureByCommandOption(string outputCommand)
        {
            var f = ParseFormatter(outputCommand);
            Formatter = f;
            return f;
        }
    }
}
