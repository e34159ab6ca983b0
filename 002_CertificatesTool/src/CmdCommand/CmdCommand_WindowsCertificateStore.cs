/*
 * Builds the win-store command group and attaches its subcommands for installing, listing store
 * names and locations, exporting, listing certificates and showing certificate info. Each child is
 * built with the same CommandLineContext and configured against the win-store application, so it
 * is invoked as win-store followed by its own name. Run with no subcommand, the group prints its
 * help and exits with Success.
 */
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_WindowsCertificateStore : CmdCommandBase
{
    public const string CommandName = "win-store";
    CommandLineApplication _cmdWinStore;
    CmdCommandBase _cmdInstall;
    CmdCommandBase _cmdStore;
    CmdCommandBase _cmdLocation;
    CmdCommandBase _cmdExport;
    CmdCommandBase _cmdList;
    CmdCommandBase _cmdInfo;
    public CmdCommand_WindowsCertificateStore(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        // The returned application is kept because the children must be registered on it rather
        // than on the root application.
        this._cmdWinStore = cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Commands to work with 'Windows Certificate Storage'";

                ConfigureCommonOptions(cfg);
            },
            ThrowOnError);

        // Unlike the leaf commands, reaching the group alone is not treated as an input error.
        _cmdWinStore.OnExecute(
            () =>
            {
                cmdApp.ShowHelp(CommandName);
                return WellKnownExitCodes.Success;
            });

        var cmdInstall = new CmdCommand_WindowsCertificateStore_Install(CommandLineContext);
        cmdInstall.Configure(_cmdWinStore);
        this._cmdInstall = cmdInstall;

        var cmdStore = new CmdCommand_WindowsCertificateStore_StoreNames_List(CommandLineContext);
        cmdStore.Configure(_cmdWinStore);
        this._cmdStore = cmdStore;

        var cmdLocation = new CmdCommand_WindowsCertificateStore_Location_List(CommandLineContext);
        cmdLocation.Configure(_cmdWinStore);
        this._cmdLocation = cmdLocation;

        var cmdExport = new CmdCommand_WindowsCertificateStore_Export(CommandLineContext);
        cmdExport.Configure(_cmdWinStore);
        this._cmdExport = cmdExport;

        var cmdList = new CmdCommand_WindowsCertificateStore_Export_List(CommandLineContext);
        cmdList.Configure(_cmdWinStore);
        this._cmdList = cmdList;

        var cmdInfo = new CmdCommand_WindowsCertificateStore_Info(CommandLineContext);
        cmdInfo.Configure(_cmdWinStore);
        this._cmdInfo = cmdInfo;

        return this;
    }
}
