/*
 * Adds a "keyusage" subcommand that prints the key usages RunCertificateInfo knows and returns its
 * exit code. Like the extended-usage listing, it is attached under both "info" and "list".
 */
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateKeyUsage_List : CmdCommandBase
	{
		public const string CommandName = "keyusage";

		public CmdCommand_CertificateKeyUsage_List(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "List certificate key usages";

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				// Help is tested first and returns Success without running CommonCommandsExecute
				// or building a logger.
				if (Help!.HasValue())
				{
					cmdApp.ShowHelp(CommandName);
					return WellKnownExitCodes.Success;
				}

				CommonCommandsExecute();
				using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);

				var runner = new RunCertificateInfo(loggerFactory);
				return runner.RunListKeyUsage(CommandLineContext);
			});

			return this;
		}
	}
}
