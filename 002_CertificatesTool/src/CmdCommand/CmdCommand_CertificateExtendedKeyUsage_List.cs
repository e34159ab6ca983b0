/*
 * Adds an "ekeyusage" subcommand that prints the extended key usages known to RunCertificateInfo
 * and returns that runner's exit code. The class is attached under both "info" and "list", and
 * each registration uses its own instance. The logger factory is disposed when the lambda returns.
 */
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateExtendedKeyUsage_List : CmdCommandBase
	{
		public const string CommandName = "ekeyusage";

		public CmdCommand_CertificateExtendedKeyUsage_List(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "List certificate extended key usages";

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				// Help is checked before CommonCommandsExecute, so --help returns Success without
				// building a logger or running the listing.
				if (Help!.HasValue())
				{
					cmdApp.ShowHelp(CommandName);
					return WellKnownExitCodes.Success;
				}

				CommonCommandsExecute();
				using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);

				var runner = new RunCertificateInfo(loggerFactory);
				// The command takes no options of its own, so only the shared context reaches the
				// listing.
				return runner.RunListExtendedKeyUsage(CommandLineContext);
			});

			return this;
		}
	}
}
