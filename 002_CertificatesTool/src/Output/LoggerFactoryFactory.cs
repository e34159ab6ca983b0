using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CertificatesTool.Output
{
    /// <summary>
    /// Produces the logger factory for operations, switching logging off when the output must stay
    /// machine-readable.
    /// </summary>
    public class LoggerFactoryFactory
    {

        public LoggerFactoryFactory() : this(null)
        {
        }

        public LoggerFactoryFactory(ILoggerFactory loggerFactory)
        {

            LoggerFactory = loggerFactory;

        }

        public ILoggerFactory LoggerFactory { get; }

        public ILoggerFactory CreateLoggerFactory(LogLevel logLevel, IOutputFormatter formatter = null)
        {
            // JSON output goes to the console too, so log lines would corrupt it; a null factory
            // drops them.
            if (formatter is JsonOutputFormatter)
            {
                return new NullLoggerFactory();
            }

            var factory = LoggerFactory;

            // An injected factory always wins over the log level. It is shared, not owned by the
            // caller, so it is handed out behind a wrapper whose Dispose leaves it open.
            return factory != null ? new SharedLoggerFactory(factory) :
               Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
               {
                   builder.AddSerilog(dispose: true);

                   builder
                                .AddFilter<SerilogLoggerProvider>("Microsoft", LogLevel.Warning)
                                .AddFilter<SerilogLoggerProvider>("System", LogLevel.Warning)
                                .AddFilter<SerilogLoggerProvider>(typeof(CertificatesTool.CertManager).Namespace, logLevel)
                                .AddFilter<SerilogLoggerProvider>("Certificates", logLevel);
               });
        }
    }

    /// <summary>
    /// Creates loggers from a factory the caller owns; disposing it does not dispose that factory.
    /// </summary>
    public class SharedLoggerFactory(ILoggerFactory loggerFactory) : ILoggerFactory
    {
        public void AddProvider(ILoggerProvider provider) => loggerFactory.AddProvider(provider);

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => loggerFactory.CreateLogger(categoryName);

        public void Dispose()
        {
        }
    }

}
