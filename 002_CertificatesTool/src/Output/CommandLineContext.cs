/*
 * Holds shared state for one command-line run. CertManager creates it with a logger factory source
 * and sets the error, log-level and output options. After execution, the run's Payload is read
 * into the response that the output formatter renders.
 */
using CertificatesTool.CmdCommand;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.Output
{

    public class CommandLineContext
    {
        public CommandLineContext(LoggerFactoryFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new System.ArgumentNullException(nameof(loggerFactory));
            }
            LoggerFactory = loggerFactory;
        }

        public bool ThrowOnError { get; set; }

        public LoggerFactoryFactory LoggerFactory { get; }

        public CmdCommandBase ExecutedCommand { get; set; }
        
        public OutputFormatManager FormatManager { get; set; }
        public LogLevel LogLevel { get; set; }
        public object Payload { get; set; }
    }
}
