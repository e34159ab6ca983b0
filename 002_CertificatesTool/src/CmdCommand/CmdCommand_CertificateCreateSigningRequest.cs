/*
 * Registers the "csr" subcommand, which builds a certificate signing request from an existing key
 * or certificate through RunCertificateCreateSigningRequest. Configure fills the option fields
 * inside the cmdApp.Command configuration lambda, and the OnExecute lambda reads them when the
 * parsed command runs. Only --out gates execution; without it, help is shown and
 * InputParametersMismatch is returned.
 */
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateCreateSigningRequest : CmdCommandBase
	{
		public const string CommandName = "csr";

		private CommandOption? _out;
		private CommandOption? _in;
		private CommandOption? _alter;
		private CommandOption? _alterFile;
		private CommandOption? _subject;
		private CommandOption? _keyUsage;
		private CommandOption? _extendedUsages;
		private CommandOption? _pwd;
		private CommandOption? _ca;
		private CommandOption? _signingAlgorithm;

		public CmdCommand_CertificateCreateSigningRequest(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "Create certificate signing request";

				_out = cfg.Option("-o | --out <file>", "File to write CSR out (.pem | .pfx)", CommandOptionType.SingleValue);
				_in = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "The Key or the Certificate containing primary key which to create CSR for", true);
				_pwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the input key");

				// Both values are forwarded unchanged, so the stated precedence of -a over -af is
				// applied by the runner.
				_alter = cfg.Option("-a | --alternames <names>", @"Alternative names (ex.: -a ""DNS:s1.example, IP:203.0.113.87"") (override -af)", CommandOptionType.SingleValue);
				_alterFile = cfg.Option("-af | --alterfile <file>", "File containing alternative names", CommandOptionType.SingleValue);
				_subject = StandardCommandOptionsSet.CreateOption_Subject(cfg);
				_keyUsage = StandardCommandOptionsSet.CreateOption_KeyUsage(cfg);

				_extendedUsages = StandardCommandOptionsSet.CreateOption_ExtendedKeyUsage(cfg);
				_signingAlgorithm = StandardCommandOptionsSet.CreateOption_SigningAlgorithm(cfg);
				_ca = StandardCommandOptionsSet.CreateOption_CACertificate(cfg);

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				CommonCommandsExecute();
				if (_out!.HasValue())
				{
					using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);
					
					// The runner is disposable and is declared after the logger factory, so it is
					// disposed first, while the factory it was built with is still alive.
					using var runner = new CertificatesTool.Operation.RunCertificateCreateSigningRequest(loggerFactory);
					// Input, subject and CA state are read without a HasValue check, so a missing
					// input or subject arrives as null.
					return runner.RunAndReturnExitCode(
						_in!.Value(), _out.Value(), _subject!.Value(),
						_alterFile?.Value(), _alter?.Value(),
						_keyUsage?.Value(), _extendedUsages?.Value(),
						_signingAlgorithm?.Value(), _ca!.HasValue(),
						_pwd?.Value(), CommandLineContext);
				}

				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.InputParametersMismatch;
			});

			return this;
		}
	}
}
