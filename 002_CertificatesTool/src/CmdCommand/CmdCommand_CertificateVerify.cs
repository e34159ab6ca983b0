/*
 * Registers the "verify" parent command and attaches the trust and key-match verification
 * subcommands to it.
 */
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand
{
	/// <summary>
	/// Parent "verify" command with no behaviour of its own. Run alone, it shows help and returns
	/// Success.
	/// </summary>
	public class CmdCommand_CertificateVerify : CmdCommandBase
	{
		public const string CommandName = "verify";

		private CommandLineApplication? _verify;
		private CmdCommandBase? _verifyTrust;
		private CmdCommandBase? _verifyKey;


		public CmdCommand_CertificateVerify(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			// The result is kept in _verify because the children are configured against this
			// subcommand, not against cmdApp.
			_verify = cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "Commands to verification certificates";

				ConfigureCommonOptions(cfg);
			}, ThrowOnError);
			_verify.OnExecute(() => {
				// Common options still run before help is shown, unlike the listing commands,
				// which test --help first.
				CommonCommandsExecute();
				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.Success;
			});


			// Each child copies this command's ThrowOnError, so unknown arguments are treated the
			// same way throughout the verify tree.
			var verifyTrust = new CmdCommand_CertificateVerifyTrust(CommandLineContext) { ThrowOnError = ThrowOnError };
			verifyTrust.Configure(_verify);
			_verifyTrust = verifyTrust;


			var verifyKey = new CmdCommand_VerifyKeyMatchCertificate(CommandLineContext) { ThrowOnError = ThrowOnError };
			verifyKey.Configure(_verify);
			_verifyKey = verifyKey;


			return this;
		}
	}
}
