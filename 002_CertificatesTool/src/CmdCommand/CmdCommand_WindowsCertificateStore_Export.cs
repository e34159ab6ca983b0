/*
 * Registers win-store export, which writes certificates from a Windows certificate store out to
 * files. Options choose the store and location, then select certificates by name, thumbprint, all,
 * or CA only. Further options set output paths, password, encryption algorithm, output type, a
 * count limit, skipping failures and single-file mode. The execute callback gathers the output
 * settings into one CertificatePairPackage and forwards everything, with the shared
 * CommandLineContext, to RunWindowsCertificateStorage_Export, whose result is the exit code. The
 * option fields are filled by Configure and read only when the command executes.
 */
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_WindowsCertificateStore_Export : CmdCommandBase
{
    public const string CommandName = "export";
    /// <summary>
    /// Several option fields are public, so code outside the class can read them after parsing. The
    /// private ones are reachable only from this class.
    /// </summary>
    public CommandOption _dir;
    public CommandOption _store;
    public CommandOption _location;
    public CommandOption _name;
    public CommandOption _all;
    public CommandOption _allCA;
    public CommandOption _outCrt;
    public CommandOption _outKey;
    CommandOption _outPwd;
    CommandOption _skip;
    CommandOption _thumb;
    CommandOption _outAlgorithm;
    CommandOption _top;
    CommandOption _outputType;
    CommandOption _singleFile;
    public CommandLineApplication _export;
    public CmdCommand_WindowsCertificateStore_Export(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        // The subcommand application is kept in _export so that OnExecute can be attached after
        // configuration finishes.
        _export =
        cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Export certificate from 'Windows Certificate Storage'";

                this._dir =
                    cfg.Option("-d | --directory <dir>",
                               "Target directory where to place certificate/s",
                               CommandOptionType.SingleValue);

                this._location = StandardCommandOptionsSet.CreateOption_Location(cfg);

                this._store = StandardCommandOptionsSet.CreateOption_Store(cfg);

                this._name =
                    cfg.Option("-n | --name <name>", "Name of the certificate to be exported",
                               CommandOptionType.SingleValue);

                this._thumb = StandardCommandOptionsSet.CreateOption_Thumb(cfg);

                this._all =
                    cfg.Option("-all | --all", "Export all certificates",
                               CommandOptionType.NoValue);

                this._allCA =
                    cfg.Option("-ca | --ca", "Export only CA certificates",
                               CommandOptionType.NoValue);

                this._outCrt = StandardCommandOptionsSet.CreateOption_OutputCertificate(cfg);

                this._outKey = StandardCommandOptionsSet.CreateOption_Key(cfg, "to write private key", ".key", "o", "out");

                this._outPwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "encrypt the output certificate");

                this._outAlgorithm = StandardCommandOptionsSet.CreateOption_Algorithm(cfg, "to encrypt the output certificate");

                // The limit is passed on as the unparsed string from Value(), or as null when the
                // option is omitted.
                this._top =
                    cfg.Option("-top | --top <limit>",
                               "Limit mount of certificates to be exported",
                               CommandOptionType.SingleValue);

                this._skip =
                    cfg.Option("-k | --skip", "Skip failing certificates",
                               CommandOptionType.NoValue);

                // Only the switch's presence is recorded, and its HasValue() result is what
                // reaches the export call.
                this._singleFile = cfg.Option("-sf | --singleFile", "Export certificates into single file. If there are multiple certificates to be exported and filename is specified, single file is automatically set to true.", CommandOptionType.NoValue);

                _outputType = StandardCommandOptionsSet.CreateOption_OutType(cfg);

                base.ConfigureCommonOptions(cfg);
            },
            ThrowOnError);

        _export.OnExecute(
            () =>
            {
                CommonCommandsExecute();

                // There are two gates. First, both a location and a store must be given. Second,
                // at least one selector (name, all, CA or thumbprint) must be present. For
                // example, a location and store with no selector fails the second gate, which
                // prints help and returns InputParametersMismatch.
                if (_location.HasValue() && _store.HasValue())
                {
                    if (_name.HasValue() ||
                        _all.HasValue() ||
                        _allCA.HasValue() ||
                        _thumb.HasValue())
                    {
                        using var loggerFactory = CreateLoggerFactory(LogLevel);

                        // The output package puts the output certificate path into inFile and the
                        // output key path into inKey. The main file is optional and overwriting is
                        // allowed. The output type is passed as its raw string together with its
                        // option name.
                        var outCrt =
                            new CertificatePairPackage(inFile: _outCrt.Value(), inKey: _outKey.Value(),
                                                        pwdPath: _outPwd.Value(),
                                                        pwdAlgorithm: _outAlgorithm.Value())
                            {
                                MainFileCmdParameterName = _outCrt.LongName.AsParam(),
                                PrivateKeyCmdParameterName = _outKey.LongName.AsParam(),
                                PasswordParameterName = _outPwd.LongName.AsParam(),
                                AlgorithmCmdParameterName = _outAlgorithm.LongName.AsParam(),

                                Expectation =
                                {
                                    IsMainFileRequired = false,
                                    AllowOverwrite = true,
                                    ExpectedOutputTypeParamName = _outputType.LongName.AsParam(),
                                    ExpectedOutputTypeStr = _outputType.Value()
                                }
                            };

                        var op = new RunWindowsCertificateStorage_Export(loggerFactory);

                        // Switches are passed as booleans from HasValue(). Value options are
                        // passed as strings that are null when omitted, so an export without
                        // --directory passes a null directory.
                        return op.ExportAndReturnExitCode(_store.Value(),
                                                           _location.Value(),
                                                           _dir.Value(),
                                                           _name.Value(),
                                                           _thumb.Value(),
                                                           outCrt,
                                                           _all.HasValue(),
                                                           _allCA.HasValue(),
                                                           _skip.HasValue(),
                                                           _top.Value(),
                                                           _singleFile.HasValue(),
                                                           CommandLineContext);
                    }
                }

                cmdApp.ShowHelp(CommandName);
                return WellKnownExitCodes.InputParametersMismatch;
            });

        return this;
    }
}
