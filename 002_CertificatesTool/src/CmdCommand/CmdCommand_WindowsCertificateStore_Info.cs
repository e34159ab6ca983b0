/*
 * Registers win-store info, which shows details of a certificate in a Windows certificate store;
 * with --window it uses the system's certificate UI. A store and a location are required. Name,
 * thumbprint and password file are optional and reach RunCertificateInfo as strings that are null
 * when not supplied. The operation's result becomes the exit code, and a missing store or location
 * prints help and returns InputParametersMismatch.
 */
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_WindowsCertificateStore_Info : CmdCommandBase
{
    public const string CommandName = "info";
    CommandOption _store;
    CommandOption _location;
    CommandOption _name;
    CommandOption _showInWindow;
    CommandOption _pwd;
    CommandOption _thumb;
    public CmdCommand_WindowsCertificateStore_Info(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Show certificate information";

                this._location =
                    cfg.Option("-l | --location <location>",
                               "Certificate storage location (LocalMachine | CurrentUser)",
                               CommandOptionType.SingleValue);

                this._store =
                    cfg.Option("-s | --store <store>",
                               "Certificate store name (AddressBook | AuthRoot | CertificateAuthority | Disallowed | My | Root | TrustedPeople | TrustedPublished)",
                               CommandOptionType.SingleValue);

                this._name =
                    cfg.Option("-n | --name <name>", "Name of the certificate to be exported",
                               CommandOptionType.SingleValue);

                // Name and thumbprint are both optional and are not checked against each other
                // here; both values are passed through as given.
                this._thumb = StandardCommandOptionsSet.CreateOption_Thumb(cfg);

                this._pwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the certificate");

                this._showInWindow =
                    cfg.Option("--window", "Show certificate info by UI of system",
                               CommandOptionType.NoValue);
                ConfigureCommonOptions(cfg);
            },
            ThrowOnError)
           .OnExecute(
                () =>
                {
                    CommonCommandsExecute();
                    // Store is tested before location, but both must be present, so the order
                    // changes nothing.
                    if (_store.HasValue() && _location.HasValue())
                    {
                        using var loggerFactory = CreateLoggerFactory(LogLevel);

                        var op = new RunCertificateInfo(loggerFactory);

                        // --window is passed as a boolean from HasValue(). The other values follow
                        // in the order store, location, name, password path, thumbprint.
                        return op.InfoAndReturnExitCode(_store.Value(),
                                                         _location.Value(),
                                                         _name.Value(),
                                                         _pwd.Value(),
                                                         _thumb.Value(),
                                                         _showInWindow.HasValue(),
                                                         CommandLineContext);
                    }

                    cmdApp.ShowHelp(CommandName);
                    return WellKnownExitCodes.InputParametersMismatch;
                });

        return this;
    }
}
