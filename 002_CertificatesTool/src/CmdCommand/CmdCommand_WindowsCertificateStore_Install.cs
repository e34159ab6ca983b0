/*
 * Holds three win-store subcommands. install reads a certificate file, with an optional key file,
 * password file and friendly name, and passes it to RunWindowsCertificateStorage as a
 * CertificatePairPackage plus store and location strings. locations and store-names take only the
 * common options and call that same operation type to list the available store locations or store
 * names, passing the shared CommandLineContext. Each returns the operation's result as the exit
 * code.
 */
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_WindowsCertificateStore_Install : CmdCommandBase
{
    public const string CommandName = "install";
    CommandOption _inCrt;
    CommandOption _inKey;
    CommandOption _location;
    CommandOption _store;
    CommandOption _pwd;
    CommandOption _friendlyName;
    public CmdCommand_WindowsCertificateStore_Install(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Install certificate to 'Windows Certificate Storage'";

                this._inCrt = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "install to the 'Windows Certificate Storage'", false);

                _inKey = StandardCommandOptionsSet.CreateOption_Key(cfg, "Key included to the certificatet to be installed to the 'Windows Certificate Storage'", ".pem | .pfx", string.Empty, string.Empty);

                _pwd =
                    StandardCommandOptionsSet.CreateOption_PasswordFile(cfg,
                                                                         "decrypt the input certificate");

                _friendlyName = StandardCommandOptionsSet.CreateOption_FriendlyName(cfg,
                    "For PEM certificate only. Otherwise the internal PFX name is used instead");

                this._location = StandardCommandOptionsSet.CreateOption_Location(cfg);

                this._store = StandardCommandOptionsSet.CreateOption_Store(cfg);

                ConfigureCommonOptions(cfg);
            },
            ThrowOnError)
           .OnExecute(
                () =>
                {
                    // The command reports an input error only when certificate, location and store
                    // are all absent; supplying any one of them goes on to the install. For
                    // example, giving only a certificate file reaches the install call with null
                    // store and location strings.
                    if (!_inCrt.HasValue() && !_location.HasValue() && !_store.HasValue())
                    {
                        cmdApp.ShowHelp(CommandName);
                        return WellKnownExitCodes.InputParametersMismatch;
                    }

                    // Explicit help is checked before CommonCommandsExecute, so it returns Success
                    // without running the common handling or the install.
                    if (Help.HasValue())
                    {
                        cmdApp.ShowHelp(CommandName);
                        return WellKnownExitCodes.Success;
                    }

                    CommonCommandsExecute();

                    using var loggerFactory = CreateLoggerFactory(LogLevel);

                    // The key path goes into inKey and the algorithm is null. The expectations
                    // mark the package as input with the certificate file required.
                    var certificatePairPackage = new CertificatePairPackage(inFile: _inCrt.Value(),
                                                                             inKey: _inKey.Value(),
                                                                             pwdPath: _pwd.Value(),
                                                                             null)
                    {
                        MainFileCmdParameterName = _inCrt.LongName.AsParam(),
                        PasswordParameterName = _pwd.LongName.AsParam(),
                        Expectation =
                        {
                            IsInput = true, IsMainFileRequired = true
                        }
                    };


                    var op = new RunWindowsCertificateStorage(loggerFactory);
                    // Store and location arrive as raw option strings, null when omitted.
                    return op.InstallAndReturnExitCode(certificatePairPackage, _store.Value(), _location.Value());
                });

        return this;
    }
}

/// <summary>
/// Subcommand locations; it has no options beyond the common ones.
/// </summary>
public class CmdCommand_WindowsCertificateStore_Location_List : CmdCommandBase
{
    public const string CommandName = "locations";
    public CmdCommand_WindowsCertificateStore_Location_List(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
                CommandName,
                cfg =>
                {
                    SetStreamsFromParent(cfg, cmdApp);
                    cfg.Description = "List windows certificate store locations";
                    ConfigureCommonOptions(cfg);
                },
                ThrowOnError)
              .OnExecute(
                   () =>
                   {
                       // Help returns Success before CommonCommandsExecute, so asking for help
                       // never lists anything.
                       if (Help.HasValue())
                       {
                           cmdApp.ShowHelp(CommandName);
                           return WellKnownExitCodes.Success;
                       }

                       CommonCommandsExecute();
                       using var loggerFactory = CreateLoggerFactory(LogLevel);

                       var op = new RunWindowsCertificateStorage(loggerFactory);

                       // The call receives the CommandLineContext, and its return value is the
                       // exit code.
                       return op.RunListWindowStoreLocations(CommandLineContext);
                   });

        return this;
    }
}

/// <summary>
/// Subcommand store-names, built the same way as locations but calling RunListWindowsStoreNames.
/// </summary>
public class CmdCommand_WindowsCertificateStore_StoreNames_List : CmdCommandBase
{
    public const string CommandName = "store-names";
    public CmdCommand_WindowsCertificateStore_StoreNames_List(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
                CommandName,
                cfg =>
                {
                    SetStreamsFromParent(cfg, cmdApp);
                    cfg.Description = "List windows certificate store names";
                    ConfigureCommonOptions(cfg);
                },
                ThrowOnError)
              .OnExecute(
                   () =>
                   {
                       // Help is handled the same way as in locations: it returns Success and
                       // skips the listing.
                       if (Help.HasValue())
                       {
                           cmdApp.ShowHelp(CommandName);
                           return WellKnownExitCodes.Success;
                       }

                       CommonCommandsExecute();
                       using var loggerFactory = CreateLoggerFactory(LogLevel);

                       var op = new RunWindowsCertificateStorage(loggerFactory);

                       return op.RunListWindowsStoreNames(CommandLineContext);
                   });

        return this;
    }
}
