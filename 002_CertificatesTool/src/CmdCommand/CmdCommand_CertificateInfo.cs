/*
 * Registers the "info" subcommand, which loads a certificate, optionally with a separate key and
 * password file, and prints it through RunCertificateInfo. It then nests the keyusage and
 * ekeyusage listing subcommands beneath it. The returned CommandLineApplication is kept in _info
 * so the children can be attached after its OnExecute is set. When --in is absent, help is shown
 * and InputParametersMismatch is returned.
 */
using System;
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateInfo : CmdCommandBase
	{
		public const string CommandName = "info";

		private CommandLineApplication? _info;
		private CmdCommandBase? _keyUsage;
		private CmdCommandBase? _eKeyUsage;

		private CommandOption? _in;
		private CommandOption? _key;
		private CommandOption? _showChain;
		private CommandOption? _showAs;
		private CommandOption? _pwd;

		public CmdCommand_CertificateInfo(CommandLineContext commandLineContext) : base(commandLineContext)
		{
			// This is set in the constructor so it is already true when Configure calls
			// ConfigureCommonOptions.
			AllowOutputOption = true;
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			_info = cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				// The --showas help lists every InfoView name joined with " | ", so adding an enum
				// member also updates the help text.
				string[] names = Enum.GetNames(typeof(InfoView));
				string possibilities = string.Join(" | ", names);
				cfg.Description = "Get certificate information";

				_in = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "show information", false);
				_key = StandardCommandOptionsSet.CreateOption_Key(cfg, "for given certificate", ".pem | .pfx");
				_pwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the certificate");
				_showAs = cfg.Option("-sa | --showas <view>", $"({possibilities}) Show as standard view (default is FennoNo own view)", CommandOptionType.SingleValue);
				_showChain = cfg.Option("-ch | --chain", "Show whole certificate chain", CommandOptionType.NoValue);

				ConfigureCommonOptions(cfg);
			}, ThrowOnError);
			_info.OnExecute(() => {
				CommonCommandsExecute();
				if (_in!.HasValue())
				{
					using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);
					var fileInfo = new CertificatePairPackage(
							_in.Value(), _key?.Value(), _pwd?.Value(), null) { MainFileCmdParameterName = _in.LongName.AsParam(), PasswordParameterName = _pwd?.LongName?.AsParam(), Expectation = { IsInput = true, IsMainFileRequired = true } };

					var certInfo = new RunCertificateInfo(loggerFactory);
					// _showAs!.Value() is null when --showas is absent, while the chain option is
					// passed only as a bool.
					return certInfo.InfoFromFileAndReturnExitCode(fileInfo, false, _showChain!.HasValue(), CommandLineContext, _showAs!.Value());
				}

				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.InputParametersMismatch;
			});

			// Each child is a new instance, separate from the ones CmdCommand_List creates, and
			// keeps its own option fields.
			var keyUsage = new CmdCommand_CertificateKeyUsage_List(CommandLineContext);
			keyUsage.Configure(_info);
			_keyUsage = keyUsage;

			var eKeyUsage = new CmdCommand_CertificateExtendedKeyUsage_List(CommandLineContext);
			eKeyUsage.Configure(_info);
			_eKeyUsage = eKeyUsage;

			return this;
		}
	}
}
