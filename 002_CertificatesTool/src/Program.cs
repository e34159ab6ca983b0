/*
 * Entry point of the tool. A module initializer registers extra assembly lookup before Main runs.
 * Main then sets UTF-8 console output, configures a verbose Serilog console logger and hands the
 * arguments to CertManager.
 */
using System;
using System.Text;
using Serilog;
using Serilog.Events;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace CertificatesTool
{
    public class Program
    {
        [ModuleInitializer]
        public static void Initialise()
        {
            Sellerex.CustomAssemblyLoader.AddResolveFolder();
        }

        private static int Main(string[] args)
        {

            Console.OutputEncoding = Encoding.UTF8;
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console(LogEventLevel.Verbose, KnownLogTemplates.Default).CreateLogger();
            // Under a debugger, the raw arguments are echoed to the log.
            if (Debugger.IsAttached)
            {
                Log.Logger.Information(string.Join(" ", args));
            }

            var cmdApp = new CertManager();
            return cmdApp.Start(args);
        }
    }
}
