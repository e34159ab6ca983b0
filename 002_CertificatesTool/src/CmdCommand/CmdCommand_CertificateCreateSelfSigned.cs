/*
 * Registers the "self-signed" subcommand on a parent CommandLineApplication. When run, it hands
 * the parsed option strings to RunCertificateCreateSelfSigned and returns that runner's exit code.
 * Configure must run before parsing, because the configuration lambda runs inside cmdApp.Command
 * and fills the option fields that the OnExecute lambda later reads. If either the output file or
 * the subject is missing, help for this subcommand is printed and InputParametersMismatch is
 * returned.
 */
using CertificatesTool.Extensions;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateCreateSelfSigned : CmdCommandBase
	{
		public const string CommandName = "self-signed";

		private CommandOption? _out;
		private CommandOption? _key;
		private CommandOption? _keyLength;
		private CommandOption? _subject;
		private CommandOption? _days;
		private CommandOption? _notAfter;
		private CommandOption? _notBefore;
		private CommandOption? _ca;
		private CommandOption? _keyUsage;
		private CommandOption? _extendedUsages;
		private CommandOption? _pwd;
		private CommandOption? _encryptAlgorithm;
		private CommandOption? _signingAlgorithm;

		public CmdCommand_CertificateCreateSelfSigned(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			// ThrowOnError is passed as the library's unexpected-argument flag, so it decides
			// whether unknown arguments to this subcommand throw.
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "Create self-signed certificate or private key";

				_ca = StandardCommandOptionsSet.CreateOption_CACertificate(cfg);
				_out = StandardCommandOptionsSet.CreateOption_OutputCertificate(cfg);
				_key = StandardCommandOptionsSet.CreateOption_Key(cfg, "to write generated primary key", ".pem | .pfx");
				_pwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "encrypt the output certificate");
				_encryptAlgorithm = StandardCommandOptionsSet.CreateOption_Algorithm(cfg);
				_keyLength = StandardCommandOptionsSet.CreateOption_KeyLength(cfg);
				_signingAlgorithm = StandardCommandOptionsSet.CreateOption_SigningAlgorithm(cfg);
				_subject = StandardCommandOptionsSet.CreateOption_Subject(cfg);
				_days = StandardCommandOptionsSet.CreateOption_Days(cfg);
				_notAfter = StandardCommandOptionsSet.CreateOption_NotAfter(cfg);
				_notBefore = StandardCommandOptionsSet.CreateOption_NotBefore(cfg);
				_keyUsage = StandardCommandOptionsSet.CreateOption_KeyUsage(cfg);
				_extendedUsages = StandardCommandOptionsSet.CreateOption_ExtendedKeyUsage(cfg);

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				CommonCommandsExecute();
				// Both output and subject are needed. Every other option is forwarded as its raw
				// string, or null when absent, and values such as days or key length are parsed by
				// the runner.
				if (_out!.HasValue() && _subject!.HasValue())
				{
					using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);

					var runner = new Operation.RunCertificateCreateSelfSigned(loggerFactory);
					// The runner gets only whether the CA option was given, not its value.
					return runner.RunAndReturnExitCode(
						_out.Value(),
						_key?.Value(), _pwd?.Value(), _encryptAlgorithm?.Value(),
						_subject.Value(), _days?.Value(), _notAfter?.Value(), _notBefore?.Value(),
						_keyLength?.Value(), _signingAlgorithm?.Value(),
						_keyUsage?.Value(), _extendedUsages?.Value(),
						_ca?.HasValue() ?? false,
						CommandLineContext);
				}

				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.InputParametersMismatch;
			});

			return this;
		}
	}
}
