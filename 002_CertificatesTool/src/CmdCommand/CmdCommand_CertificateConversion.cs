/*
 * Registers the convert subcommand, which turns a certificate, with its optional key and password
 * file, into another certificate file. Configure builds the options inside the subcommand's
 * configuration callback and keeps them in fields. The execute handler later reads those fields
 * and fills an input and an output CertificatePairPackage. It hands both to RunCertificateConvert,
 * whose result becomes the process exit code.
 */
using Certificates.Extensions;
using CertificatesTool.Extensions;
using CertificatesTool.Data;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand
{
    public class CmdCommand_CertificateConversion : CmdCommandBase
    {
        public const string CommandName = "convert";

        /// <summary>
        /// These fields are assigned by the configuration callback in Configure and are read only
        /// by its execute handler.
        /// </summary>
        CommandOption _inCrt;
        CommandOption _inKey;
        CommandOption _outCrt;
        CommandOption _outKey;
        CommandOption _name;
        CommandOption _inPwdFile;
        CommandOption _outPwdFile;
        CommandOption _outAlgorithm;
        CommandOption _outType;
        public CmdCommand_CertificateConversion(CommandLineContext commandLineContext) : base(commandLineContext) { }

        public CmdCommandBase Configure(CommandLineApplication cmdApp)
        {
            // Passes ThrowOnError as throwOnUnexpectedArg, so the context setting decides whether
            // unknown arguments on this subcommand throw.
            cmdApp.Command(name: CommandName,
                configuration: (cfg) =>
                    {
                        // cmdApp is the parent here, so help text and errors from convert go to
                        // the parent's writers.
                        SetStreamsFromParent(cfg, cmdApp);
                        cfg.Description = @"Certificate conversions (.pem + .key | .pfx)";

                        _inCrt = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "convert from - source", false);
                        _inKey = StandardCommandOptionsSet.CreateOption_Key(cfg, "of input certificate", ".key", "i", "in");
                        _outCrt = cfg.Option("-o | --out <file>", "Target certificate to convert to (.pem | .pfx)", CommandOptionType.SingleValue);
                        _outKey = StandardCommandOptionsSet.CreateOption_Key(cfg, "of output certificate", ".key", "o", "out");
                        _name = cfg.Option("-n | --name <friendlyname>", "Friendly name for a certificate (within storage)", CommandOptionType.SingleValue);

                        _inPwdFile = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the input certificate", "i");
                        _outPwdFile = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "encrypt the output certificate", "o");
                        _outAlgorithm = StandardCommandOptionsSet.CreateOption_Algorithm(cfg, "to encrypt output certificate", "o");
                        _outType = StandardCommandOptionsSet.CreateOption_OutType(cfg);

                        // Adds help, verbose and notime, plus output unless AllowOutputOption is
                        // false; CommonCommandsExecute below depends on these options.
                        ConfigureCommonOptions(cfg);

                    }, throwOnUnexpectedArg: ThrowOnError)
                .OnExecute(() =>
                {
                    // Runs first so that --verbose raises LogLevel before the logger factory is
                    // created below.
                    CommonCommandsExecute();

                    // Only --in and --out are required. Key, password, algorithm and output type
                    // may be absent, in which case their Value() is null and is passed on as such.
                    if (_inCrt.HasValue() && _outCrt.HasValue() )
                    {
                        // The factory is disposed once the conversion returns its exit code.
                        using (var loggerFactory = CreateLoggerFactory(LogLevel))
                        {
                            // Each package records the long name of each option, in parameter
                            // form, next to the path it came from. The input side is marked as
                            // input, and its main file is required.
                            CertificatePairPackage inputPackage = new CertificatePairPackage(_inCrt.Value(), _inKey.Value(), _inPwdFile.Value())
                            {
                                MainFileCmdParameterName = ParseExtensions.AsParam(_inCrt.LongName),
                                PrivateKeyCmdParameterName = ParseExtensions.AsParam(_inKey.LongName),
                                PasswordParameterName = ParseExtensions.AsParam(_inPwdFile.LongName),
                                Expectation =
                                {
                                    IsInput = true,
                                    IsMainFileRequired = true
                                }
                            };

                            // The output side is not marked as input, so IsOutput is true for it.
                            // It requires the target file, allows overwriting an existing one,
                            // carries the requested output type string, and expects the Windows
                            // certificate and private key formats.
                            CertificatePairPackage outputPackage = new CertificatePairPackage(_outCrt.Value(), _outKey.Value(), _outPwdFile.Value(), _outAlgorithm.Value())
                            {
                                MainFileCmdParameterName = ParseExtensions.AsParam(_outCrt.LongName),
                                PrivateKeyCmdParameterName = ParseExtensions.AsParam(_outKey.LongName),
                                PasswordParameterName = ParseExtensions.AsParam(_outPwdFile.LongName),
                                AlgorithmCmdParameterName = ParseExtensions.AsParam(_outAlgorithm.LongName),
                                Expectation =
                                {
                                    IsMainFileRequired = true,
                                    AllowOverwrite = true,
                                    ExpectedOutputTypeParamName = ParseExtensions.AsParam(_outType.LongName),
                                    ExpectedOutputTypeStr = _outType.Value(),
                                    ExpectedMainFileFormat = FileFormat.WinCertificate,
                                    ExpectedPrivateKeyFileFormat = FileFormat.WinPrivateKey
                                }
                            };

                            var op = new RunCertificateConvert(loggerFactory);
                            return op.RunAndReturnExitCode(new ConvertCertificateArgs
                            {
                                InCertificate = inputPackage,
                                OutCertificate = outputPackage
                            });
                        }
                    }
                    else
                    {
                        // If --in or --out is missing, the convert help is shown and the
                        // input-mismatch exit code is returned without running anything.
                        cmdApp.ShowHelp(CommandName);
                        return WellKnownExitCodes.InputParametersMismatch;
                    }

                });
            // Returns this command so the caller can keep it as a CmdCommandBase.
            return this;
        }
    }
}
