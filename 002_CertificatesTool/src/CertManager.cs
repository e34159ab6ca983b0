using CertificatesTool.CmdCommand;
using CertificatesTool.Output;
using Certificates.Extensions;

using Microsoft.Extensions.CommandLineUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
#if NET
using System.Runtime.Loader;
#endif
using Serilog;
using Serilog.Extensions.Logging;

using Microsoft.Extensions.Logging;

namespace CertificatesTool
{

    public class CertManager
    {
        private CmdCommandBase[] _commands;

        public CertManager() : this(null)
        {
        }

        public CertManager(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
        }

        public ILoggerFactory LoggerFactory { get; }

        public int Start(string[] args, CommandLineApplication cmdApp = null)
        {
            int exitCode;
            try
            {
                if (cmdApp == null)
                {
                    cmdApp = CreateCommandLineApp();
                }

                exitCode = RunCommandLineApp(args, cmdApp);
            }
            catch (CommandParsingException ex)
            {
                // these are parsing errors from the CommandlineUtils and 
                // are well formatted
                return DisplayException("Command Parsing Exception", ex, WellKnownExitCodes.ParseError);
            }
            catch (Exception ex)
            {
                return DisplayException("Uknow Exception", ex, WellKnownExitCodes.UnhandledException);
            }

            return exitCode;
        }


        public int RunCommandLineApp(string[] args, CommandLineApplication cmdApp)
        {
            var ctx = Configure(cmdApp);
            Exception errorCaught=null;
            int res;
            bool parseExceptionCaught = false;

            try
            {
                res = cmdApp.Execute(args);
            }
            catch (CommandParsingException ex)
            {
                res = WellKnownExitCodes.InputParametersMismatch;
                errorCaught = ex;
                parseExceptionCaught = true;
            }
            catch (Exception ex)
            {
                res = WellKnownExitCodes.UnhandledException;
                errorCaught = ex;
            }

            var formatManager = ctx.FormatManager;
            var data = new Output.Data.CommonJsonResponse { Code = res, 
                Data = ctx.Payload, 
                Error = errorCaught?.Message ?? WellKnownExitCodes.ToHumanReadable(res),
                Stack=errorCaught?.ToString()
            };

            var response = formatManager.Format(res, data, ctx);

            bool noResponse = string.IsNullOrEmpty(response);

            if (!noResponse || errorCaught != null)
            {
                try { 
                    using (var loggerFactory = CreateLoggerFactory(LogLevel.Information))
                    {
                        var logger = loggerFactory.CreateLogger<CertManager>();

                        if (!noResponse)
                        {
                            logger.LogInformation(response);
                        }
                        else
                        {

                            if (errorCaught != null && !parseExceptionCaught)
                                DisplayException(response, errorCaught, res, args);
                        }
                    }
                }catch
                {

                }
            }
                

            return res;
        }




        public int DisplayException(string message, Exception ex, int exitCode, params string[] args)
        {
            Console.Error.WriteLine($"Exception type: {ex.GetType()}");
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(ex.StackTrace);

            try
            {
                using (var loggerFactory = CreateLoggerFactory(LogLevel.Error))
                {
                    var logger = loggerFactory.CreateLogger<CertManager>();
                    logger.LogError(KnownEvents.UnhaldedException, ex, message, args);
                }
            }
            catch
            {

            }

            return exitCode;
        }

        public CommandLineApplication CreateCommandLineApp()
        {
            return new CommandLineApplication(false)
            {
                FullName =
                "FennoNo (R) Certificate Command Utility [CCU]\nFennoNo (C) FennoNo, spol. s.r.o. All rights reserved.\nhttps://www.fennono.example\nVersion:",
                LongVersionGetter = () => Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ShortVersionGetter = () => Assembly.GetExecutingAssembly().GetName().Version.ToString(),
            };
        }

        public CommandLineContext Configure(CommandLineApplication cmdApp)
        {
            var logLevel = LogLevel.Information;

            var ctx = new CommandLineContext(new LoggerFactoryFactory(LoggerFactory))
            {
                ThrowOnError = true
            };
            ctx.LogLevel = logLevel;
            ctx.FormatManager = new OutputFormatManager();


            _commands = new CmdCommandBase[]
            {
                new CmdCommand_CertificateCreateSelfSigned(ctx).Configure(cmdApp),
                new CmdCommand_CertificateCreateSigningRequest(ctx).Configure(cmdApp), 
                new CmdCommand_WindowsCertificateStore(ctx).Configure(cmdApp),
                new CmdCommand_CertificateInfo(ctx).Configure(cmdApp),
                new CmdCommand_CertificateConversion(ctx).Configure(cmdApp),
                new CmdCommand_CertificateVerify(ctx).Configure(cmdApp),
                new CmdCommand_CertificateSigning(ctx).Configure(cmdApp),
                new CmdCommand_List(ctx).Configure(cmdApp),
                new CmdCommand_Merge(ctx).Configure(cmdApp)
            };

            cmdApp.OnExecute(() =>
            {
                cmdApp.ShowHelp();
                return WellKnownExitCodes.Success;
            });

            return ctx;
        }


        public ILoggerFactory CreateLoggerFactory(LogLevel logLevel)
        {
            return LoggerFactory != null ? new SharedLoggerFactory(LoggerFactory) : Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
                     {
                         builder.AddSerilog(dispose: true);

                         builder.AddFilter<SerilogLoggerProvider>("Microsoft", LogLevel.Warning)
                                .AddFilter<SerilogLoggerProvider>("System", LogLevel.Warning)
                                .AddFilter<SerilogLoggerProvider>(typeof(CertManager).Namespace, logLevel)
                                .AddFilter<SerilogLoggerProvider>("Certificates", logLevel);
                     });
        }
    }
}
