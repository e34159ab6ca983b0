/*
 * Registers the "trust" subcommand under "verify", which checks through RunCertificateVerifyTrust
 * whether a certificate's chain is trusted by the current system. The configuration lambda creates
 * the options. The OnExecute lambda wraps --in and the optional password file in a
 * CertificatePairPackage and returns the runner's exit code. When --in is missing, it shows help
 * and returns InputParametersMismatch instead.
 */
using System.Security.Cryptography.X509Certificates;
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateVerifyTrust : CmdCommandBase
	{
		public const string CommandName = "trust";

		private CommandOption? _in;
		private CommandOption? _simplify;
		private CommandOption? _revocation;
		private CommandOption? _pwd;

		public CmdCommand_CertificateVerifyTrust(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "Verify Certificate Chain Trust within current system";

				_in = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "verify", false);
				_revocation = cfg.Option("-r | --revocation <mode>", "Revocation mode (Online | Offline | NoCheck)", CommandOptionType.SingleValue);
				_simplify = cfg.Option("-s | --simplify", "Simplify result (TRUSTED | UNTRUSTED)", CommandOptionType.NoValue);
				_pwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the certificate");

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				CommonCommandsExecute();
				if (_in!.HasValue())
				{
					using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);
					// No key file is involved: the key and algorithm slots are null, and the
					// package is marked as an input whose main file is required.
					var fileInfo = new CertificatePairPackage(
							_in.Value(), null, _pwd?.Value(), null) { MainFileCmdParameterName = _in.LongName.AsParam(), PasswordParameterName = _pwd?.LongName?.AsParam(), Expectation = { IsInput = true, IsMainFileRequired = true } };

					var runner = new RunCertificateVerifyTrust(loggerFactory);
					// --revocation is passed as its raw string, or null when omitted, and is
					// parsed against the listed modes by the runner; --simplify is passed only as
					// a flag.
					return runner.ValidateAndReturnExitCode(fileInfo, _revocation!.Value(), _simplify!.HasValue(), CommandLineContext);
				}

				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.InputParametersMismatch;
			});

			return this;
		}
	}
}
