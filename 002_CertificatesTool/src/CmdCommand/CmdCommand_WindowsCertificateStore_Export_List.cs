/*
 * Registers win-store list, which lists the certificates in one Windows certificate store,
 * optionally only CA certificates. A location and a store name are both required. They are passed
 * as strings to RunWindowsCertificateStorage_List along with the shared CommandLineContext, and
 * its result becomes the exit code. If either is missing, the command prints help and returns
 * InputParametersMismatch.
 */
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_WindowsCertificateStore_Export_List : CmdCommandBase
{
    public const string CommandName = "list";
    public CommandOption _store;
    public CommandOption _location;
    public CommandOption _ca;
    public CmdCommand_WindowsCertificateStore_Export_List(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "List certificates from the specified 'Windows Certficiate Storage'";

                // Location and store are declared here directly rather than through
                // StandardCommandOptionsSet. The accepted names appear only in the help text, and
                // this class checks no value against those lists.
                this._location =
                    cfg.Option("-l | --location <location>",
                               "Certificate storage location (LocalMachine | CurrentUser)",
                               CommandOptionType.SingleValue);

                this._store =
                    cfg.Option("-s | --store <store>",
                               "Certificate store name (AddressBook | AuthRoot | CertificateAuthority | Disallowed | My | Root | TrustedPeople | TrustedPublished)",
                               CommandOptionType.SingleValue);

                // -ca has no long form, so it exists only under that single flag. Its presence
                // alone sets the boolean passed to the list call.
                _ca =
                    cfg.Option("-ca",
                               "List CA certificates",
                               CommandOptionType.NoValue);
                ConfigureCommonOptions(cfg);
            },
            ThrowOnError)
           .OnExecute(
                () =>
                {
                    CommonCommandsExecute();
                    if (_location.HasValue() && _store.HasValue())
                    {
                        using var loggerFactory = CreateLoggerFactory(LogLevel);

                        var op = new RunWindowsCertificateStorage_List(loggerFactory);

                        return op.ListAndReturnExitCode(_store.Value(),
                                                         _location.Value(),
                                                         _ca.HasValue(),
                                                         CommandLineContext);
                    }

                    cmdApp.ShowHelp(CommandName);
                    return WellKnownExitCodes.InputParametersMismatch;
                });

        return this;
    }
}
