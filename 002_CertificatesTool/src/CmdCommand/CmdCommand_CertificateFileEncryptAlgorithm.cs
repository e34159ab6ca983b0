/*
 * Adds an "algorithms" subcommand that prints the file encryption algorithms RunCertificateInfo
 * knows and returns its exit code. It has only the common options, and the command-line context
 * given to the constructor is handed straight to the runner.
 */
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateFileEncryptAlgorithm : CmdCommandBase
	{
		public const string CommandName = "algorithms";

		public CmdCommand_CertificateFileEncryptAlgorithm(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			// The ThrowOnError value set on this instance by its parent decides whether unknown
			// arguments throw.
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "List certificate file encryption algorithms";

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				// Help short-circuits before the common options run and returns Success instead
				// of the -105 used by commands with required inputs.
				if (Help!.HasValue())
				{
					cmdApp.ShowHelp(CommandName);
					return WellKnownExitCodes.Success;
				}

				CommonCommandsExecute();
				using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);

				var runner = new RunCertificateInfo(loggerFactory);
				return runner.RunListCipherEncryptionAlgorithm(CommandLineContext);
			});

			return this;
		}
	}
}
