/*
 * Registers the "list" parent and attaches five listing subcommands to it: certificate store
 * locations, store names, key usages, extended key usages and file encryption algorithms. Each
 * child is a fresh instance that inherits this command's ThrowOnError. Each is configured against
 * the _list application, so it appears as a subcommand of "list".
 */
using Microsoft.Extensions.CommandLineUtils;
using CertificatesTool.Output;

namespace CertificatesTool.CmdCommand
{
	/// <summary>
	/// Parent "list" command that only groups the enumeration subcommands. Run alone, it shows help
	/// and returns Success.
	/// </summary>
	public class CmdCommand_List : CmdCommandBase
	{
		public const string CommandName = "list";
		private CommandLineApplication? _list;
		private CmdCommandBase? _location;
		private CmdCommandBase? _storeNames;
		private CmdCommandBase? _keyUsage;
		private CmdCommandBase? _extendedKeyUsage;
		private CmdCommandBase? _algorithm;

		public CmdCommand_List(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			// The result is kept because the children must be registered on this subcommand after
			// it exists.
			_list = cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "List enumerations";

				ConfigureCommonOptions(cfg);
			}, ThrowOnError);
			_list.OnExecute(() => {
				// Running "list" with no subcommand still processes the common options before
				// printing help.
				CommonCommandsExecute();
				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.Success;
			});

			var location = new CmdCommand_WindowsCertificateStore_Location_List(CommandLineContext) { ThrowOnError = ThrowOnError };
			location.Configure(_list);
			_location = location;

			var storeNames = new CmdCommand_WindowsCertificateStore_StoreNames_List(CommandLineContext) { ThrowOnError = ThrowOnError };
			storeNames.Configure(_list);
			_storeNames = storeNames;

			// These key-usage instances are separate from the ones "info" creates.
			var keyUsage = new CmdCommand_CertificateKeyUsage_List(CommandLineContext) { ThrowOnError = ThrowOnError };
			keyUsage.Configure(_list);
			_keyUsage = keyUsage;

			var extendedKeyUsage = new CmdCommand_CertificateExtendedKeyUsage_List(CommandLineContext) { ThrowOnError = ThrowOnError };
			extendedKeyUsage.Configure(_list);
			_extendedKeyUsage = extendedKeyUsage;

			var algorithm = new CmdCommand_CertificateFileEncryptAlgorithm(CommandLineContext) { ThrowOnError = ThrowOnError };
			algorithm.Configure(_list);
			_algorithm = algorithm;

			return this;
		}
	}
}
