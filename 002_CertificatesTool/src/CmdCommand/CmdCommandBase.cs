/*
 * Shared base for the tool's subcommands: the constructor copies ThrowOnError and the log level
 * from the shared CommandLineContext. ConfigureCommonOptions registers the help, verbose,
 * no-timestamp and optional output options on a subcommand, and CommonCommandsExecute applies
 * whichever of them were given. A subclass calls ConfigureCommonOptions while it builds its
 * command and calls CommonCommandsExecute first in its execute handler. It then creates a logger
 * factory, which picks up the level and formatter those steps chose.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Serilog;
using Serilog.Events;

namespace CertificatesTool.CmdCommand
{
    public abstract class CmdCommandBase
    {
        protected CommandOption Help { get; set; }
        protected CommandOption Verbose { get; set; }
        protected CommandOption NoTimeStamp { get; set; }

        /// <summary>
        /// Set this before ConfigureCommonOptions runs. Output is created only if this is true at
        /// that point, and CommonCommandsExecute reads Output only while it is still true.
        /// </summary>
        public bool AllowOutputOption { get; set; } = true;
        protected CommandOption Output { get; set; }


        public CommandLineContext CommandLineContext { get; }
        public bool ThrowOnError { get; set; }

        protected LogLevel LogLevel { get; set; } = LogLevel.Information;

        public CmdCommandBase(CommandLineContext commandLineContext)
        {
            CommandLineContext = commandLineContext ?? throw new ArgumentNullException(nameof(commandLineContext));
            ThrowOnError = CommandLineContext.ThrowOnError;
            LogLevel = CommandLineContext.LogLevel;
        }
        
        /// <summary>
        /// Makes the subcommand write to the same Out and Error writers as its parent; a null
        /// parent leaves the streams as they are.
        /// </summary>
        public void SetStreamsFromParent([Required] CommandLineApplication cmdApp, CommandLineApplication parrent)
        {
            if(parrent != null)
            {
                if (cmdApp.Out != parrent.Out) { cmdApp.Out = parrent.Out; }
                if (cmdApp.Error != parrent.Error) { cmdApp.Error = parrent.Error; }
            } 
        }

        public virtual void ConfigureCommonOptions(CommandLineApplication cmdApp)
        {
            Help = cmdApp.HelpOption("-? | -h | --help");
            Verbose = cmdApp.Option("-v | --verbose", "Enable detailed logger level", CommandOptionType.NoValue);
            NoTimeStamp = cmdApp.Option("--notime", "Disable time stamp", CommandOptionType.NoValue);
            if (AllowOutputOption)
            {
                Output = cmdApp.Option("--output <type>", "{json,jsonWin,default} Display output in specified format", CommandOptionType.SingleValue);
            }
        }

        /// <summary>
        /// ConfigureCommonOptions must have run on the executing command, because this reads the
        /// options it created. Call this before CreateLoggerFactory so that --verbose and --output
        /// take effect there.
        /// </summary>
        public virtual void CommonCommandsExecute()
        {
            if (AllowOutputOption && Output.HasValue())
            {
                CommandLineContext.FormatManager.ConfigureByCommandOption(Output.Value());
            }

            if (Verbose.HasValue())
            {
                LogLevel = LogLevel.Debug;
            }

            if (NoTimeStamp.HasValue())
            {
                // Replaces the global Serilog logger with a console logger that has a Verbose
                // minimum level and uses the no-timestamp template.
                Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose()
                .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: KnownLogTemplates.NoStamp)
                .CreateLogger();
            }
        }

        public ILoggerFactory CreateLoggerFactory(LogLevel logLevel)
        {
            // Uses whichever formatter the FormatManager holds at call time, so an --output choice
            // applied earlier by CommonCommandsExecute is reflected here.
            return CommandLineContext.LoggerFactory.CreateLoggerFactory(logLevel, CommandLineContext.FormatManager.Formatter);
        }
    }
}
